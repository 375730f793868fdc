/*
 * Settings repository with two lookups: existence by ID, and the first row whose server equals an
 * address.
 */
using System.Linq;

namespace JalveBex.Core.Data.Repositories;

public class SelridorSettingsRepository : Repository<SelridorSettings>
{
    public SelridorSettingsRepository(JalveBexContext context) : base(context)
    {
    }

    public bool AnySettings(string id) => Entities.Any(s => s.ID == id);

    /// <summary>
    /// Returns null when no row's server matches.
    /// </summary>
    public SelridorSettings Get(string address) => Entities.FirstOrDefault(x => x.SelridorServer == address);
}
