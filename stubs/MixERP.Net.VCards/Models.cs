// Replacement for MixERP.Net.VCards (not served here): only the members the agent calls, written from its callers.
using MixERP.Net.VCards.Types;

namespace MixERP.Net.VCards.Models
{
    /// <summary>A TEL line.</summary>
    public class Telephone
    {
        public string Number { get; set; }

        public TelephoneType Type { get; set; }
    }

    /// <summary>An ADR line (post office box and extended address are always empty).</summary>
    public class Address
    {
        public string Street { get; set; }

        /// <summary>City.</summary>
        public string Locality { get; set; }

        /// <summary>State or province.</summary>
        public string Region { get; set; }

        public string PostalCode { get; set; }

        public string Country { get; set; }

        public AddressType Type { get; set; }
    }

    /// <summary>An EMAIL line.</summary>
    public class Email
    {
        public string EmailAddress { get; set; }

        public EmailType Type { get; set; }
    }
}
