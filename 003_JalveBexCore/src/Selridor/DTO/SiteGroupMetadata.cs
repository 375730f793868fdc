/*
 * Describes a site group by numeric id, title and description, together with its users.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Selridor.DTO;

public class SiteGroupMetadata
{
    public List<SiteUserMetadata> Users { get; set; } = new();

    public int Id { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// False when Users is null or empty.
    /// </summary>
    public bool HasUsers => Users?.Any() == true;
}
