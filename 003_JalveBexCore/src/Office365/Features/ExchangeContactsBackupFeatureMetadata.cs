/*
 * Describes the Exchange contacts backup feature, keyed "contacts" like its restore counterpart,
 * with force full backup as its only custom request parameter.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange contacts backup.
    /// </summary>
    public sealed class ExchangeContactsBackupFeatureMetadata : FeatureMetadata
    {
        public ExchangeContactsBackupFeatureMetadata():
            base(new FeatureName("EXCHANGE CONTACTS BACKUP"), 
                "contacts",
                true,
                new CustomParameterKeyRequestBuilder().SetForceFullBackup().Build().ToImmutableArray())
        { }
    }
}
