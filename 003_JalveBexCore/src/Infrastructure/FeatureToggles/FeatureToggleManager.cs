/*
 * Answers whether a toggle is on by looking up its enum member name in a settable name-to-flag
 * dictionary. A name missing from the dictionary throws InvalidOperationException instead of
 * counting as off, and IsDisable throws the same way.
 */
using JalveBex.Core.Cloud.Models;

namespace JalveBex.Core.Infrastructure.FeatureToggles;

public class FeatureToggleManager : IFeatureToggleManager
{
    public Dictionary<string, bool> FeatureToggles { get; set; } = new();

    public bool IsEnable(FeatureToggleId featureToggleId)
    {
        var featureToggleName = Enum.GetName(featureToggleId) ?? throw new InvalidOperationException($"Can't get name of '{featureToggleId}'");
        if(FeatureToggles.TryGetValue(featureToggleName, out var value)) return value;

        throw new InvalidOperationException("Can't find feature toggle with name '" + featureToggleName + "'");
    }

    public bool IsDisable(FeatureToggleId featureToggleId)
    {
        return !IsEnable(featureToggleId);
    }
}
