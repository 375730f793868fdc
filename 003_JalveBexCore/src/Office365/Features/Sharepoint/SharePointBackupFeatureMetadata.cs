/*
 * Supplies the backup feature's metadata to the base class: the name 'SHAREPOINT BACKUP', the key
 * 'sharepoint', a true flag, and a single custom parameter key for forcing a full backup, built
 * with a null value.
 */
using System.Collections.Immutable;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    public sealed class SharePointBackupFeatureMetadata : FeatureMetadata
    {
        public SharePointBackupFeatureMetadata() : base(
            new FeatureName("SHAREPOINT BACKUP"),
            "sharepoint",
            true,
            new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build().ToImmutableArray())
        {
        }
    }
}
