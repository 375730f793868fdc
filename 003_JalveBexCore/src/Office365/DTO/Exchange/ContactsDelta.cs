/*
 * Delta holder for the contacts of one contact folder, remembering which folder it covers.
 */
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ContactsDelta : GraphDelta<Contact>
    {
        /// <summary>
        /// Starts with empty change and deletion lists, an empty token and the success flag
        /// cleared, so a fresh delta reports no changes until filled.
        /// </summary>
        public ContactsDelta(ContactFolder contactFolder)
        {
            ContactFolder = contactFolder;
            DeltaItems = new List<Contact>();
            DeletedItems = new List<Contact>();
            this.Token = string.Empty;
            SuccessfullCheckingChange = false;
        }
        public ContactFolder ContactFolder { get; set; }
    }
}
