/*
 * Describes the OneDrive restore feature and fixes the custom parameter keys a OneDrive restore
 * request may carry, held in an immutable array.
 */
using System.Collections.Immutable;

using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Feature metadata definition for OneDrive restore.
    /// </summary>
    public sealed class OneDriveRestoreFeatureMetadata : FeatureMetadata
    {
        /// <summary>
        /// The seven keys are the same set as the mailbox restore feature's, path included, only
        /// called in another order.
        /// </summary>
        public OneDriveRestoreFeatureMetadata()
            : base(
                new FeatureName("ONEDRIVE RESTORE"),
                "onedrive",
                true,
                new CustomParameterKeyRequestBuilder()
                  .SetDeleted()
                  .SetDestinationAccountMail()
                  .SetExcludeFromRestore()
                  .SetIncludeInRestore()
                  .SetOverwrite()
                  .SetPath()
                  .SetPointInTime()
                  .Build().ToImmutableArray())
        { }
    }
}
