/*
 * Describes the SharePoint list restore feature and fixes its five custom parameter keys, held in
 * an immutable array.
 */
using System.Collections.Immutable;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// Feature metadata definition for SharePoint list restore.
    /// </summary>
    public sealed class ListRestoreFeatureFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// Deleted, destination list, include, overwrite and point in time are the only keys. There
        /// is no path and no exclude key, unlike the document library restore feature.
        /// </summary>
        public ListRestoreFeatureFeatureMetadata() :
            base(
                new FeatureName("SHAREPOINT LIST RESTORE"),
                "sharepoint",
                true,
                new CustomParameterKeyRequestBuilder()
                    .SetDeleted()
                    .SetDestinationResource(RequestParameterNames.DestinationSharePointList, "Destination list")
                    .SetIncludeInRestore()
                    .SetOverwrite()
                    .SetPointInTime()
                    .Build().ToImmutableArray())
        { }
    }
}
