/*
 * Immutable record of the outcome of one contact group: the change action, its guid and parent
 * guid, the metadata response and any exception, all fixed at construction.
 */
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using Microsoft.Exchange.WebServices.Data;
using System;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ContactsListsDetailsBackup
    {
        /// <summary>
        /// Nothing is checked here, so callers may pass null for the exception or the metadata
        /// response.
        /// </summary>
        public ContactsListsDetailsBackup(ContactGroup contactGroup, Office365ChangeType action, string guid, FileMetadataResponse metadataResponse, Exception exception, string parentGuid)
        {
            ContactGroup = contactGroup;
            Guid = guid;
            MetadataResponse = metadataResponse;
            Exception = exception;
            ParentGuid = parentGuid;
            Action = action;
        }

        public Office365ChangeType Action { get; }
        public ContactGroup ContactGroup { get; }
        public string Guid { get; }
        public FileMetadataResponse MetadataResponse { get; }
        public Exception Exception { get; }
        public string ParentGuid { get; }
    }
}
