/*
 * Teams metadata that adds a read-only id and display name to IMetadata.
 */
using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams
{
    public interface ITeamsMetadata : IMetadata
    {
        public string Id { get; }
        public string DisplayName { get; }
    }
}
