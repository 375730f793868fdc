/*
 * Describes the SharePoint document library restore feature and fixes its six custom parameter
 * keys, held in an immutable array.
 */
using System.Collections.Immutable;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// Feature metadata definition for SharePoint document library restore.
    /// </summary>
    public sealed class DocumentLibraryRestoreFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// The destination is a named SharePoint resource rather than a mail account, and there is
        /// no exclude key. Unlike the list and page library restore features, this one accepts a
        /// path.
        /// </summary>
        public DocumentLibraryRestoreFeatureMetadata() :
            base(
                new FeatureName("SHAREPOINT DOCUMENT LIBRARY RESTORE"),
                "sharepoint",
                true,
                new CustomParameterKeyRequestBuilder()
                    .SetDeleted()
                    .SetDestinationResource(RequestParameterNames.DestinationSharePointDocumentLibrary, "Destination document library")
                    .SetIncludeInRestore()
                    .SetOverwrite()
                    .SetPath()
                    .SetPointInTime()
                    .Build().ToImmutableArray())
        { }
    }
}
