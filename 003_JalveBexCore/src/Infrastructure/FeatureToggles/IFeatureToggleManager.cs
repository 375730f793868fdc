/*
 * Feature toggle lookup: a replaceable name-to-flag dictionary, plus enabled and disabled checks
 * by FeatureToggleId.
 */
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;

namespace JalveBex.Core.Infrastructure.FeatureToggles
{
    public interface IFeatureToggleManager
    {
        Dictionary<string, bool> FeatureToggles { get; set; }
        bool IsEnable(FeatureToggleId featureToggleId);
        bool IsDisable(FeatureToggleId featureToggleId);
    }
}
