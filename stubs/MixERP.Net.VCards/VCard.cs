// Replacement for MixERP.Net.VCards (not served here): only the members the agent calls, written from its callers.
using MixERP.Net.VCards.Models;
using MixERP.Net.VCards.Types;

namespace MixERP.Net.VCards
{
    /// <summary>
    /// One contact card. Caller: 003 Office365/Infrastructure/Converters/ContactConverter.cs, which fills it
    /// from a Graph contact and passes it to <see cref="Serializer.VCardSerializer.Serialize"/>.
    /// </summary>
    public class VCard
    {
        public VCardVersion Version { get; set; } = VCardVersion.V2_1;

        /// <summary>FN.</summary>
        public string FormattedName { get; set; }

        /// <summary>TITLE.</summary>
        public string Title { get; set; }

        /// <summary>First component of ORG.</summary>
        public string Organization { get; set; }

        /// <summary>Second component of ORG.</summary>
        public string OrganizationalUnit { get; set; }

        /// <summary>N: given name.</summary>
        public string FirstName { get; set; }

        /// <summary>N: additional names.</summary>
        public string MiddleName { get; set; }

        /// <summary>N: family name.</summary>
        public string LastName { get; set; }

        /// <summary>NICKNAME.</summary>
        public string NickName { get; set; }

        /// <summary>NOTE.</summary>
        public string Note { get; set; }

        /// <summary>CATEGORIES, comma separated.</summary>
        public IEnumerable<string> Categories { get; set; }

        /// <summary>BDAY; null or <see cref="DateTime.MinValue"/> (what an absent Graph birthday becomes) writes none.</summary>
        public DateTime? BirthDay { get; set; }

        public IEnumerable<Telephone> Telephones { get; set; }

        public IEnumerable<Address> Addresses { get; set; }

        public IEnumerable<Email> Emails { get; set; }
    }
}
