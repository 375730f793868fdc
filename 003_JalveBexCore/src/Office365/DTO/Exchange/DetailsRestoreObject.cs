/*
 * Pairs a protected container record with a flag saying whether to restore it. The flag is true
 * when the caller omits it.
 */
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class DetailsRestoreObject
    {
        public DetailsRestoreObject(ProtectedObjectDetails container, bool toRestore = true)
        {
            Container = container;
            ToRestore = toRestore;
        }

        public ProtectedObjectDetails Container { get; }

        public bool ToRestore { get; }
    }
}
