using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Teams;

public sealed class TeamsBackupFeatureMetadata : Infrastructure.Feature.FeatureMetadata
{
    /// <summary>
    /// Registers the feature under the "teams" key with the force-full-backup custom parameter as
    /// its only request key.
    /// </summary>
    public TeamsBackupFeatureMetadata() : base(
        new Infrastructure.Feature.FeatureName("TEAMS BACKUP"),
        "teams",
        true,
        new Infrastructure.Builders.CustomParameterKeyRequestBuilder()
            .SetForceFullBackup()
            .Build()
            .ToImmutableArray()
        )
    { }
}
