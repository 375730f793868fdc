/*
 * Result records for Teams processing: a generic item with its change action, a channel container
 * with its action and a backed-up flag, and a mutable set of message fields whose MIME content is
 * held as a TeamsEmail.
 */
using JalveBex.Core.Selridor.DTO;
using Microsoft.SharePoint.Client;
using System;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public sealed class TeamsBackupDetails<TItem>
    {
        protected TeamsBackupDetails(TItem item, ChangeType action)
        {
            Item = item;
            Action = action;
        }

        public TItem Item { get; }
        public ChangeType Action { get; }
    }

    public sealed class ResultBackupChannel
    {
        /// <summary>
        /// All three values are fixed at construction, so a changed outcome needs a new instance.
        /// </summary>
        public ResultBackupChannel(ProtectedObjectDetails container, ChangeType action, bool backedUp)
        {
            Container = container;
            Action = action;
            BackedUp = backedUp;
        }

        public ProtectedObjectDetails Container { get; }
        public ChangeType Action { get; }
        public bool BackedUp { get; }
    }

    public sealed class TeamsMessageBackupDetails
    {
        public string DisplayTo { get; set; }

        public string Id { get; set; }

        public string Subject { get; set; }

        public string BodyItem { get; set; }

        public string Preview { get; set; }

        public string WebUrl { get; set; }

        public bool HasAttachments { get; set; }
        public DateTimeOffset DateTimeCreated { get; set; }

        /// <summary>
        /// Holds a TeamsEmail object rather than raw MIME text.
        /// </summary>
        public TeamsEmail MimeContent { get; set; }
    }
}
