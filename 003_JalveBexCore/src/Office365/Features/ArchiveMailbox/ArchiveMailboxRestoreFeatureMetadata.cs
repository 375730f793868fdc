/*
 * Fixes the metadata of the Exchange archive-mailbox restore feature: its feature name, the string
 * "archive", a true flag, and the restore parameter keys built with null values (path, deleted,
 * destination mail, exclude, include, overwrite, point in time).
 */
using System.Collections.Immutable;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.Features.ArchiveMailbox
{
    public sealed class ArchiveMailboxRestoreFeatureMetadata : FeatureMetadata {
        public ArchiveMailboxRestoreFeatureMetadata() : base(
                new FeatureName("EXCHANGE ARCHIVE MAILBOX RESTORE"),
                "archive",
                true,
                new CustomParameterKeyRequestBuilder()
                    .SetPath(null)
                    .SetDeleted(null)
                    .SetDestinationAccountMail(null)
                    .SetExcludeFromRestore(null)
                    .SetIncludeInRestore(null)
                    .SetOverwrite(null)
                    .SetPointInTime(null)
                    .Build().ToImmutableArray())
        { }
    }
}
