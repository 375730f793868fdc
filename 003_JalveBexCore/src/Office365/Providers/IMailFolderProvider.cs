/*
 * Mail folder provider: the shared Graph entity contract over MailFolder, plus a synchronization
 * token.
 */
using System;
using Microsoft.Graph;
using JalveBex.Core.Office365.DTO;

namespace JalveBex.Core.Office365.Providers
{
    internal interface IMailFolderProvider : IProviderBase<MailFolder>, IDisposable
    {
        public SynchronizationToken Token { get; }
    }
}
