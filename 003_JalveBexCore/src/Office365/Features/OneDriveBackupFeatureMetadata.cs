/*
 * Describes the OneDrive backup feature, keyed "onedrive" like the OneDrive restore feature, with
 * force full backup as its only custom request parameter.
 */
using System.Collections.Immutable;

using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for OneDrive backup.
    /// </summary>
    public sealed class OneDriveBackupFeatureMetadata : FeatureMetadata
    {
        public OneDriveBackupFeatureMetadata():
            base(new FeatureName("ONEDRIVE BACKUP"),
                "onedrive",
                true,
                new CustomParameterKeyRequestBuilder()
                  .SetForceFullBackup()
                  .Build().ToImmutableArray())
        { }
    }
}
