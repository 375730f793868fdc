/*
 * Pairs a site page with its change action and storage object. ExternalSourceId reads through to
 * the page on every access, so it throws NullReferenceException when the page passed in was null.
 */
using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StorageBackupPage : IStorableObject
    {

        public SitePage Page { get; }
        public ChangeType Action { get; }

        public string ExternalSourceId => Page.ExternalSourceId;

        public IStorageObject StorageObject { get; set; }
        public long Size { get; set; }
        public StorageBackupPage(SitePage page, ChangeType action, IStorageObject storageObject)
        {
            Page = page;
            Action = action;
            StorageObject = storageObject;
        }
    }
}
