using JalveBex.Core.Office365.DTO.Exchange;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// How the messages of a synchronization are bound in batches.
/// </summary>
public partial class EWSProviderLegacy : IEWSProvider
{
    /// <summary>
    /// The next batch to bind, in order, as long as their sizes stay within <see cref="MaxBatchSize"/>
    /// (at least one message), and the messages too large to bind at all, which go on without
    /// their properties.
    /// </summary>
    private static (List<DetailsBackupMessage> MessagesToBind, List<DetailsBackupMessage> PostponedMessages) GetMessagePackages(
        List<DetailsBackupMessage> messages, bool isTeams)
    {
        var toBind = new List<DetailsBackupMessage>();
        var postponed = new List<DetailsBackupMessage>();
        long size = 0;
        foreach (var message in messages)
        {
            var messageSize = message.EmailMessage.Size ?? 0;
            if (messageSize > MaxBatchSize)
            {
                postponed.Add(message);
                continue;
            }

            if (toBind.Count > 0 && size + messageSize > MaxBatchSize)
            {
                break;
            }

            size += messageSize;
            toBind.Add(message);
        }

        return (toBind, postponed);
    }
}

public static class UnprotectedMessagesExtensions
{
    /// <summary>
    /// The message waits, with all the properties a backup needs (<see cref="EmailMessage.IsValid"/>),
    /// among the items earlier runs could not back up, which the caller backs up itself.
    /// </summary>
    public static bool IsProtected(this IReadOnlyDictionary<string, EmailMessage> unprotectedItems, string id)
    {
        return unprotectedItems.TryGetValue(id, out var message) && message.IsValid;
    }
}
