/*
 * Describes the Exchange contacts restore feature. It fixes the custom parameter keys a contacts
 * restore request may carry, held in an immutable array once built.
 */
using System.Collections.Immutable;

using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange contacts restore.
    /// </summary>
    public sealed class ExchangeContactsRestoreFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// The seven keys match the calendars restore feature's exactly: container, deleted,
        /// destination mail account, exclude, include, overwrite and point in time.
        /// </summary>
        public ExchangeContactsRestoreFeatureMetadata():
            base(new FeatureName("EXCHANGE CONTACTS RESTORE"), 
                "contacts",
                true,
                new CustomParameterKeyRequestBuilder()
                    .SetContainer()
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
