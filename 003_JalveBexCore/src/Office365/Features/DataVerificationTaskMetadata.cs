/*
 * Describes the feature under the name "DATA VERIFICATION". Its custom parameter keys come from a
 * newly built CustomParameterKeyRequestBuilder, turned into an immutable array.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    public sealed class DataVerificationTaskMetadata : FeatureMetadata
    {
        public static readonly FeatureName FeatureName = new FeatureName("DATA VERIFICATION");

        public DataVerificationTaskMetadata()
            : base(FeatureName, "", false, new CustomParameterKeyRequestBuilder().Build().ToImmutableArray())
        {
        }
    }
}
