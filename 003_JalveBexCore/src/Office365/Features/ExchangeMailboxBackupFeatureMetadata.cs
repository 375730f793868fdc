/*
 * Describes the Exchange mailbox backup feature, keyed "mailbox" like the mailbox restore feature,
 * with force full backup as its only custom request parameter.
 */
using System.Collections.Immutable;

using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange email backup.
    /// </summary>
    public sealed class ExchangeMailboxBackupFeatureMetadata : FeatureMetadata
    {
        public ExchangeMailboxBackupFeatureMetadata()
            : base(new FeatureName("EXCHANGE MAILBOX BACKUP"),
                "mailbox",
                true,
                new CustomParameterKeyRequestBuilder()
                  .SetForceFullBackup()
                  .Build().ToImmutableArray())
        { }
    }
}
