/*
 * Describes a Teams restore feature to the feature framework: its name, the Teams service type, a
 * true flag passed to the base, and four custom parameter keys (deleted items, restore inclusion,
 * overwrite and point in time), each set with null.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.TaskDetails;
using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

public sealed class TeamsInstalledAppRestoreTaskMetadata : FeatureMetadata
{
    public TeamsInstalledAppRestoreTaskMetadata()
        : base(new FeatureName("TEAMS INSTALLED APP RESTORE"), ServiceType.TEAMS, true,
            new CustomParameterKeyRequestBuilder()
                .SetDeleted(null)
                .SetIncludeInRestore(null)
                .SetOverwrite(null)
                .SetPointInTime(null)
                .Build()
                .ToImmutableArray())
    {
    }
}
