/*
 * Describes the SharePoint page library restore feature with the same five keys as the list
 * restore feature. Its destination resource is the page library.
 */
using System.Collections.Immutable;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    /// <summary>
    /// Feature metadata definition for SharePoint page library restore.
    /// </summary>
    public sealed class PageLibraryRestoreFeatureMetadata : FeatureMetadata
    {
        public PageLibraryRestoreFeatureMetadata() :
            base(new FeatureName("SHAREPOINT PAGE LIBRARY RESTORE"),
                "sharepoint",
                true, 
                new CustomParameterKeyRequestBuilder()
                    .SetDeleted()
                    .SetDestinationResource(RequestParameterNames.DestinationSharePointPage, "Destination page library")
                    .SetIncludeInRestore()
                    .SetOverwrite()
                    .SetPointInTime()
                    .Build().ToImmutableArray())
        { }
    }
}
