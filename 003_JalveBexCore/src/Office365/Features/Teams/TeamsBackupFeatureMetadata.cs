/*
 * Registers Teams backup with the feature framework under the name "TEAMS BACKUP" and key "teams",
 * with one custom parameter key built to force a full backup.
 */
using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Teams;

public sealed class TeamsBackupFeatureMetadata : JalveBex.Core.Infrastructure.Feature.FeatureMetadata
{
    public TeamsBackupFeatureMetadata() : base(
        new JalveBex.Core.Infrastructure.Feature.FeatureName("TEAMS BACKUP"),
        "teams",
        true,
        new JalveBex.Core.Infrastructure.Builders.CustomParameterKeyRequestBuilder()
            .SetForceFullBackup()
            .Build()
            .ToImmutableArray()
        )
    { }
}
