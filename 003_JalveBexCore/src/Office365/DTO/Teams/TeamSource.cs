/*
 * Says whether Teams data came from a channel (0) or a chat (1).
 */
namespace JalveBex.Core.Office365.DTO.Teams;

public enum TeamSource
{
    Channel,
    Chat
}
