/*
 * Registers the Exchange contacts backup feature by name and short key, lets it accept child
 * tasks, and lets a task request a forced full backup.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    public sealed class ExchangeContactsBackupTaskMetadata : FeatureMetadata
    {
        public ExchangeContactsBackupTaskMetadata() : base(new FeatureName("EXCHANGE CONTACTS BACKUP"), "contacts",
            acceptChildTasks: true,
            customParameterKeys: new CustomParameterKeyRequestBuilder().SetForceFullBackup().Build().ToImmutableArray())
        {
        }
    }
}
