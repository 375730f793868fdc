/*
 * Describes one SharePoint principal with name parts, ids, email, login name and a PrincipalType
 * from the SharePoint client library.
 */
using Microsoft.SharePoint.Client.Utilities;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class SiteUserMetadata
    {
        public string DisplayName { get; set; }
        public string MailNickname { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Id { get; set; }
        public string Email { get; set; }
        public string Title { get; set; }
        public string UserPrincipalName { get; set; }
        public PrincipalType PrincipalType { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// Nullable, so an unknown admin flag stays apart from a known false.
        /// </summary>
        public bool? IsSiteAdmin { get; set; }
    }
}
