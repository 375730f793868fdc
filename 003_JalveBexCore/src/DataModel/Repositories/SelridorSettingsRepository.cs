/*
 * Repository for Selridor settings with lookups by ID and by server address.
 */
using JalveBex.Core.DTO;

using System.Linq;

namespace JalveBex.Core.DataModel.Repositories
{
    public class SelridorSettingsRepository : Repository<SelridorSettings>
    {
        public SelridorSettingsRepository(JalveBexContext context) : base(context)
        {
        }

        public bool AnySettings(string id) => Entities.Any(s => s.ID == id);

        /// <summary>
        /// Returns null when no row matches; with several matches the first one is taken.
        /// </summary>
        internal SelridorSettings Get(string address) => Entities.FirstOrDefault(x => x.SelridorServer == address);
    }
}
