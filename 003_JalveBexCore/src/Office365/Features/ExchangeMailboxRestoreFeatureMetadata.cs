/*
 * Describes the Exchange mailbox restore feature and fixes the custom parameter keys a mailbox
 * restore request may carry, held in an immutable array.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange mailbox restore.
    /// </summary>
    public sealed class ExchangeMailboxRestoreFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// The keys are SetPath plus the six shared with the calendars and contacts restore
        /// features, which use SetContainer in its place.
        /// </summary>
        public ExchangeMailboxRestoreFeatureMetadata() : 
            base(new FeatureName("EXCHANGE MAILBOX RESTORE"),
                "mailbox",
                true,
                new CustomParameterKeyRequestBuilder()
                    .SetPath()
                    .SetDeleted()
                    .SetDestinationAccountMail()
                    .SetExcludeFromRestore()
                    .SetIncludeInRestore()
                    .SetOverwrite()
                    .SetPointInTime()
                    .Build()
                    .ToImmutableArray())
        { }

    }
}
