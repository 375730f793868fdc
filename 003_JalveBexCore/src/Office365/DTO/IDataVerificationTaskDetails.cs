using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.DTO;
/// <summary>
/// Unlike the Selridor task details, the entity type here is a string.
/// </summary>
public interface IDataVerificationTaskDetails
    : IOffice365TaskDetails
{
  public string ProtectedEntityType { get; }
  public string ProtectedEntityGuid { get; }
}
