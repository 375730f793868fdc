using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
    /// <summary>
    /// Controller for the version of protected objects
    /// </summary>
    public interface IProtectedObjectVersions
    {
        /// <summary>
        /// To update the verification status for the entity on CloudProtected
        /// </summary>
        /// <param name="protectedObjectVersionGuid">Guid of the version for version verification status update</param>
        /// <param name="verificationStatus">Update to new verification status</param>
        Task SetVerificationStatusAsync(
            string protectedObjectVersionGuid,
            global::JalveBex.Core.Cloud.Models.VerificationStatus verificationStatus,
            CancellationToken cancellationToken);
    }
}
