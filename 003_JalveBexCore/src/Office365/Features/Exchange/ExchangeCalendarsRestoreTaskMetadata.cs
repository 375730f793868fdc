/*
 * Defines the metadata for the calendars restore feature: its display name, the "calendars" key, a
 * boolean flag, and a list of custom parameter keys. The list comes from seven builder setters,
 * each given null, and is frozen into an immutable array.
 */
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Exchange
{
    public sealed class ExchangeCalendarsRestoreTaskMetadata : FeatureMetadata
    {
        public ExchangeCalendarsRestoreTaskMetadata()
            : base(new("EXCHANGE CALENDARS RESTORE"), "calendars", true, new CustomParameterKeyRequestBuilder()
                  .SetContainer(null)
                  .SetDeleted(null)
                  .SetDestinationAccountMail(null)
                  .SetExcludeFromRestore(null)
                  .SetIncludeInRestore(null)
                  .SetOverwrite(null)
                  .SetPointInTime(null)
                  .Build().ToImmutableArray())
        {
        }
    }
}
