/*
 * Name, URL and type of a file attached to a Teams message.
 */
namespace JalveBex.Core.Office365.DTO.Teams;

public class TeamsMessageAttachment
{
    public string Name { get; set; }
    public string Url { get; set; }
    public string Type { get; set; }
}
