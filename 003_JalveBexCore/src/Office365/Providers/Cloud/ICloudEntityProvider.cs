using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using JalveBex.Core.Selridor.DTO.Request.Teams;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    /// <summary>
    /// Sends Teams, sites, users and groups to CloudProtected; the Try methods report failure as
    /// false rather than throwing.
    /// </summary>
    public interface ICloudEntityProvider
    {
        /// <summary>
        /// Adds metadata for a Teams group which is a site in SharePoint, this site is saved with a new Guid given by Selridor.
        /// </summary>
        /// <param name="request">The parameters given when creating the site and the path where saving it.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>A boolean that determines if saving the metadata was correct or not.</returns>
        public Task<bool> TryAddTeamMetadataAsync(TeamsRequest request, CancellationToken token = default);

        /// <summary>
        /// Saves a batch of groups from Office 365.
        /// </summary>
        /// <param name="requests">The collection of Office 365 Groups that will be sent to CloudProtected in a batch.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>A boolean that determines if saving all group requests was correct or not.</returns>
        public Task<bool> TryAddTeamAsync(IEnumerable<Office365GroupRequest> requests, CancellationToken token = default);

        /// <summary>
        /// Adds metadata for a site with template <see cref="JalveBex.Core.DTO.SharePoint.SiteTemplate.SofiaHub"/> which is a site in SharePoint, this site is saved with a new Guid given by Selridor.
        /// </summary>
        /// <param name="request">The parameters given when creating the site and the path where saving it.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>A boolean that determines if saving the metadata was correct or not.</returns>
        public Task<bool> TryAddSiteMetadataAsync(SiteSharePointRequest request, CancellationToken token = default);

        /// <summary>
        /// Gets site metadata from CloudProtected given a guid, before sending metadata
        /// it's decompressed from brotli.
        /// </summary>
        /// <param name="guid">The fetched site metadata</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>The metadata of a site</returns>
        public Task<SiteMetadata> GetSiteMetadataAsync(string guid, CancellationToken token = default);

        /// <summary>
        /// Saves a batch of SharePoint Sites from Office 365.
        /// </summary>
        /// <param name="requests">The collection of Office 365 SharePoint Sites that will be sent to CloudProtected in a batch.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>A boolean that determines if saving all site requests was correct or not.</returns>
        public Task<bool> TryAddSiteAsync(IEnumerable<SharePointSiteRequest> requests, CancellationToken token = default);

        /// <summary>
        /// Saves user entity in CloudProtected.
        /// </summary>
        /// <param name="request"><seealso cref="UserRequest"/> A user for an Office 365 tenant to send to Cloud Protected.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns><seealso cref="No Content"/> in case of success</returns>
        public Task<bool> TryAddUsersAsync(IEnumerable<UserRequest> request, CancellationToken token = default);

        /// <summary>
        /// Saves a group entity in CloudProtected.
        /// </summary>
        /// <param name="request"><seealso cref="Office365GroupRequest"/> A group for an Office 365 tenant to send to Cloud Protected.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns><seealso cref="No Content"/> in case of success</returns>
        public Task<bool> TryAddGroupAsync(IEnumerable<Office365GroupRequest> request, CancellationToken token = default);
    }
}
