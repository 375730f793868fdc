using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
    /// Provider that uploads files through upload sessions.
    /// </summary>
    public interface IUploadFileSessionProvider
    {
        /// <summary>
        /// Uploads a file using an upload session.
        /// </summary>
        /// <param name="uploadSessionHandler">Handler of the upload session.</param>
        /// <param name="parentId">Id of the parent drive item.</param>
        /// <param name="objectId">Id of the object the file belongs to.</param>
        /// <param name="stream">Stream with the file to be uploaded.</param>
        /// <param name="uploadDestination">Where to store the file.</param>
        /// <param name="driveId">Id of the drive.</param>
        /// <param name="siteId">Id of the site.</param>
        /// <param name="fileSize">Size of the file.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Drive item that has been uploaded</returns>
        Task<DriveItem> UploadFileSessionAsync(
            OneDriveUploadSessionHandler uploadSessionHandler,
            string parentId,
            string objectId,
            Stream stream,
            string uploadDestination,
            string driveId,
            string siteId,
            long fileSize,
            CancellationToken cancellationToken);

        /// <summary>
        /// Deletes an upload session.
        /// </summary>
        /// <param name="uploadSession">The upload session to delete.</param>
        Task DeleteUploadSessionAsync(UploadSession uploadSession);
    }
}
