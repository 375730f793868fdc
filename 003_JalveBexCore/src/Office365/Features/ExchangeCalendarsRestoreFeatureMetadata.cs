/*
 * Describes the Exchange calendars restore feature. On construction it fixes the seven custom
 * parameter keys a calendars restore request may carry, copied into an immutable array.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for Exchange calendar restore.
    /// </summary>
    public sealed class ExchangeCalendarsRestoreFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// Same key set as the contacts restore feature. SetContainer stands where the mailbox and
        /// OneDrive restore features use SetPath.
        /// </summary>
        public ExchangeCalendarsRestoreFeatureMetadata()
            : base(new FeatureName("EXCHANGE CALENDARS RESTORE"),
                "calendars",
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
