/*
 * Holds one mailbox's identity and recipient type as read from Exchange Management Shell.
 */
using JalveBex.Core.Office365.DTO.Exchange.Enum;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class MailboxInformation
    {
        public string MicrosoftOnlineServicesId { get; set; }

        public string ExternalDirectoryObjectId { get; set; }

        public RecipientTypeDetailsEnum RecipientTypeDetails { get; set; }

        /// <summary>
        /// Enum.Parse is case-sensitive: an unknown name throws ArgumentException, and a null value
        /// throws ArgumentNullException.
        /// </summary>
        public static RecipientTypeDetailsEnum GetRecipientTypeDetails(string value)
        {
            return System.Enum.Parse<RecipientTypeDetailsEnum>(value);
        }
    }
}
