/*
 * Plain data holder for a group: its identifiers, names, email, a Teams flag and the list of its
 * members.
 */
namespace JalveBex.Core.Office365.DTO;

public class GroupDTO
{
    public string Guid { get; set; }
    public string DisplayName { get; set; }
    public string ExternalSourceId { get; set; }
    public bool TeamsGroup { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public List<string> Members { get; set; }
}
