/*
 * Mutable outcome record for one page item, generic over the item type. It carries the change
 * action, whether the item was backed up, a temporary file name, any exception, the metadata
 * response and a file size.
 */
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using System;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class BackupPageItem<TPageItem>
    {
        public BackupPageItem()
        {

        }
        /// <summary>
        /// Optional arguments default to not backed up, with no temporary file, exception or
        /// response. FileSize is not set here and stays 0 until assigned.
        /// </summary>
        public BackupPageItem(TPageItem item, Office365ChangeType action, bool backedUp = false, string tempFileName = null, Exception exception = null, FileMetadataResponse response = null)
        {
            Item = item;
            Action = action;
            BackedUp = backedUp;
            TempFileName = tempFileName;
            Exception = exception;
            MetadataResponse = response;
        }

        public TPageItem Item { get; set; }

        public Office365ChangeType Action { get; set; }

        public bool BackedUp { get; set; }

        public string TempFileName { get; set; }

        public Exception Exception { get; set; }

        public FileMetadataResponse MetadataResponse { get; set; }
        public long FileSize { get; set; }
    }
}
