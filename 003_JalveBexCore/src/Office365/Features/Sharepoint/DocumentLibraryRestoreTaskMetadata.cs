/*
 * Describes the SharePoint document library restore feature: its display name, the "sharepoint"
 * string, a flag, and the request parameter keys built once in the constructor.
 */
using System.Collections.Immutable;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Services;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class DocumentLibraryRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// Accepted keys cover deleted items, a destination library, include, overwrite, path and point
    /// in time.
    /// </summary>
    public DocumentLibraryRestoreTaskMetadata()
        : base(new FeatureName("SHAREPOINT DOCUMENT LIBRARY RESTORE"), "sharepoint", true, new CustomParameterKeyRequestBuilder()
            .SetDeleted()
            .SetDestinationResource(RequestParameterNames.DestinationSharePointDocumentLibrary, "Destination document library")
            .SetIncludeInRestore()
            .SetOverwrite()
            .SetPath()
            .SetPointInTime().Build().ToImmutableArray())
    {
    }
}
