/*
 * Supplies the restore feature's metadata: the name 'SHAREPOINT RESTORE', the key 'sharepoint', a
 * true flag, and four custom parameter keys (deleted, include in restore, overwrite and point in
 * time), each built with a null value.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    public sealed class SharePointRestoreFeatureMetadata : FeatureMetadata
    {
        public SharePointRestoreFeatureMetadata() : base(
            new FeatureName("SHAREPOINT RESTORE"),
            "sharepoint",
            true,
            new CustomParameterKeyRequestBuilder().SetDeleted(null).SetIncludeInRestore(null).SetOverwrite(null).SetPointInTime(null).Build().ToImmutableArray())
        {
        }
    }
}
