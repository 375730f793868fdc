using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Encapsulates container details
/// </summary>
/// <param name="item">Type of synchronized protected object</param>
/// <param name="action">Type of the change within Office365 tenant</param>
/// <param name="backup">Is it backup request</param>
public record ContainerDetails(ProtectedObjectDetails item, Office365ChangeType action, bool backup);
