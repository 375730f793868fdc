/*
 * Describes the Exchange calendars backup feature. It sets the display name, the "calendars" key
 * it shares with the calendars restore feature, and force full backup as its only custom request
 * parameter.
 */
using System.Collections.Immutable;

using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange calendar backup.
    /// </summary>
    public sealed class ExchangeCalendarsBackupFeatureMetadata : FeatureMetadata
    {
        public ExchangeCalendarsBackupFeatureMetadata()
            : base(new FeatureName("EXCHANGE CALENDARS BACKUP"),
                "calendars",
                true,
                new CustomParameterKeyRequestBuilder()
                  .SetForceFullBackup()
                  .Build()
                  .ToImmutableArray())
        { }
    }
}
