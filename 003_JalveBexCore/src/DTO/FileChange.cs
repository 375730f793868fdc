/*
 * Pairs a change of type ItemType with the current and previous stored Element, the old parent id,
 * and flags for a finished rename and for path checking; path checking starts as true.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Services.Enum;

#nullable enable

namespace JalveBex.Core.DTO
{
    public class FileChange<ItemType>
    {
        public ChangeType ChangeType { get; set; }

        public ItemType Item { get; set; }

        public Element? SelridorFile { get; set; }

        public Element? OldSelridorFile { get; set; }

        public string? OldParrentId { get; set; }

        public bool RenameComplited { get; set; }

        public bool NeedPathChecking { get; set; } = true;
    }
}
