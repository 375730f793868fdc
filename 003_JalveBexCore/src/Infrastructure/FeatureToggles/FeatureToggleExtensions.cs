/*
 * Turns feature-toggle records from the cloud model into a dictionary that maps each toggle id's
 * enum member name to its enabled flag. Records without an id are dropped after a single warning.
 * Records with an id but no enabled flag, or with an id that has no enum name, throw.
 */
using JalveBex.Core.Cloud.Models;
using Serilog;

namespace JalveBex.Core.Infrastructure.FeatureToggles;

internal static class FeatureToggleExtensions
{
    public static KeyValuePair<string, bool> ToFeatureToggle(this NextTaskFeatureToggleDTO featureToggleDto)
    {
        ArgumentNullException.ThrowIfNull(featureToggleDto.FeatureToggleId);
        ArgumentNullException.ThrowIfNull(featureToggleDto.Enabled);
        
        var featureToggleName = Enum.GetName(featureToggleDto.FeatureToggleId.Value) ?? throw new InvalidOperationException($"Can't get name of '{featureToggleDto.FeatureToggleId.Value}'");
        return new KeyValuePair<string, bool>(featureToggleName, featureToggleDto.Enabled.Value);
    }

    public static Dictionary<string, bool> ToFeatureToggles(this List<NextTaskFeatureToggleDTO> featureToggles, ILogger logger)
    {
        if (featureToggles.Any(w => !w.FeatureToggleId.HasValue)) 
            logger.Warning("There are some feature toggles that are not mapped");
        
        // Two records with the same id give the same key, and ToDictionary throws
        // ArgumentException on the duplicate.
        return featureToggles
            .Where(w => w.FeatureToggleId.HasValue)
            .Select(ToFeatureToggle)
            .ToDictionary();
    }
}
