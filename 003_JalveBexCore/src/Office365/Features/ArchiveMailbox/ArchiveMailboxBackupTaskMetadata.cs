/*
 * Describes the archive mailbox backup feature: its name, the "archive" value, a true flag, and an
 * immutable array of custom parameter keys that includes the force-full-backup option.
 */
using System.Collections.Immutable;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Services;

namespace JalveBex.Core.Office365.Features.ArchiveMailbox;

public sealed class ArchiveMailboxBackupTaskMetadata : FeatureMetadata
{
    public ArchiveMailboxBackupTaskMetadata()
        : base(
            new FeatureName("EXCHANGE ARCHIVE MAILBOX BACKUP"),
            "archive",
            true,
            new CustomParameterKeyRequestBuilder()
                .SetForceFullBackup()
                .Build()
                .ToImmutableArray())
    {
    }
}
