/*
 * Describes the archive mailbox backup feature with its display name, an "archive" value, a true
 * flag, and one custom parameter key that sets force-full-backup.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features {
    public sealed class ArchiveMailboxBackupTaskMetadata : FeatureMetadata {
        public ArchiveMailboxBackupTaskMetadata() : base(new FeatureName("EXCHANGE ARCHIVE MAILBOX BACKUP"), "archive", true,
            new CustomParameterKeyRequestBuilder().SetForceFullBackup().Build().ToImmutableArray()) {
        }
    }
}
