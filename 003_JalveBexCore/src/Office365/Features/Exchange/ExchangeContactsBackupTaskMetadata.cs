/*
 * Registers the "EXCHANGE CONTACTS BACKUP" feature under the "contacts" key, with a custom
 * parameter list whose force-full-backup value is left null.
 */
using System.Collections.Immutable;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed class ExchangeContactsBackupTaskMetadata : FeatureMetadata
{
    public ExchangeContactsBackupTaskMetadata() : base(new FeatureName("EXCHANGE CONTACTS BACKUP"), "contacts",
        true,
        [..new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build()])
    {
    }
}
