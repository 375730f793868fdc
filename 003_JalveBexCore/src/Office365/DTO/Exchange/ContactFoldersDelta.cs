/*
 * Delta holder for contact folders that adds no members of its own.
 */
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ContactFoldersDelta : GraphDelta<ContactFolder>
    {
        public ContactFoldersDelta()
        {
        }
    }
}
