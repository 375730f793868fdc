// Replacement for MixERP.Net.VCards (not served here): only the members the agent calls, written from its callers.
using System.Globalization;
using System.Text;
using MixERP.Net.VCards.Models;
using MixERP.Net.VCards.Types;

namespace MixERP.Net.VCards.Serializer
{
    /// <summary>
    /// Writes a <see cref="VCard"/> as vCard 2.1 text:
    /// BEGIN:VCARD, VERSION:2.1, N, FN, NICKNAME, TITLE, ORG, NOTE, CATEGORIES, BDAY, TEL, ADR, EMAIL, END:VCARD,
    /// each line ended by CRLF.
    /// <list type="bullet">
    /// <item>Structured values (N, ADR, ORG) escape a semicolon inside a component as <c>\;</c>; CATEGORIES
    /// separates its names with commas and escapes a comma or semicolon inside a name.</item>
    /// <item>vCard 2.1 text is 7-bit: a value holding a line break or a non-ASCII character is written with
    /// <c>;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE</c> (line breaks as =0D=0A, soft line breaks at 76 characters).</item>
    /// <item>N is always written; other single properties only when they have a value; a telephone, address or
    /// e-mail with nothing in it is skipped; BDAY is skipped when null or <see cref="DateTime.MinValue"/>.</item>
    /// </list>
    /// </summary>
    public static class VCardSerializer
    {
        private const string CrLf = "\r\n";
        private const int MaxQuotedPrintableLine = 76;

        public static string Serialize(VCard vCard)
        {
            ArgumentNullException.ThrowIfNull(vCard);
            if (vCard.Version != VCardVersion.V2_1)
            {
                throw new NotSupportedException($"vCard version {vCard.Version} is not supported; only 2.1 is written.");
            }

            var builder = new StringBuilder();
            builder.Append("BEGIN:VCARD").Append(CrLf);
            builder.Append("VERSION:2.1").Append(CrLf);

            // N: family; given; additional; prefix; suffix.
            WriteLine(builder, "N", string.Join(";",
                EscapeComponent(vCard.LastName),
                EscapeComponent(vCard.FirstName),
                EscapeComponent(vCard.MiddleName),
                string.Empty,
                string.Empty));

            WriteIfPresent(builder, "FN", vCard.FormattedName);
            WriteIfPresent(builder, "NICKNAME", vCard.NickName);
            WriteIfPresent(builder, "TITLE", vCard.Title);

            if (!string.IsNullOrEmpty(vCard.Organization) || !string.IsNullOrEmpty(vCard.OrganizationalUnit))
            {
                var org = EscapeComponent(vCard.Organization);
                if (!string.IsNullOrEmpty(vCard.OrganizationalUnit))
                {
                    org += ";" + EscapeComponent(vCard.OrganizationalUnit);
                }

                WriteLine(builder, "ORG", org);
            }

            WriteIfPresent(builder, "NOTE", vCard.Note);

            var categories = vCard.Categories?.Where(c => !string.IsNullOrEmpty(c)).ToList();
            if (categories is { Count: > 0 })
            {
                WriteLine(builder, "CATEGORIES", string.Join(",", categories.Select(EscapeListItem)));
            }

            if (vCard.BirthDay is { } birthDay && birthDay != DateTime.MinValue)
            {
                WriteLine(builder, "BDAY", birthDay.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }

            foreach (var telephone in vCard.Telephones ?? Enumerable.Empty<Telephone>())
            {
                if (telephone == null || string.IsNullOrWhiteSpace(telephone.Number))
                {
                    continue;
                }

                WriteLine(builder, "TEL" + TelephoneParameters(telephone.Type), telephone.Number);
            }

            foreach (var address in vCard.Addresses ?? Enumerable.Empty<Address>())
            {
                if (address == null || IsEmpty(address))
                {
                    continue;
                }

                // ADR: post office box; extended address; street; locality; region; postal code; country.
                var value = string.Join(";",
                    string.Empty,
                    string.Empty,
                    EscapeComponent(address.Street),
                    EscapeComponent(address.Locality),
                    EscapeComponent(address.Region),
                    EscapeComponent(address.PostalCode),
                    EscapeComponent(address.Country));
                WriteLine(builder, "ADR" + AddressParameters(address.Type), value);
            }

            foreach (var email in vCard.Emails ?? Enumerable.Empty<Email>())
            {
                if (email == null || string.IsNullOrWhiteSpace(email.EmailAddress))
                {
                    continue;
                }

                WriteLine(builder, "EMAIL" + EmailParameters(email.Type), email.EmailAddress);
            }

            builder.Append("END:VCARD").Append(CrLf);
            return builder.ToString();
        }

        private static bool IsEmpty(Address address) =>
            string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.Locality) &&
            string.IsNullOrEmpty(address.Region) && string.IsNullOrEmpty(address.PostalCode) &&
            string.IsNullOrEmpty(address.Country);

        private static string TelephoneParameters(TelephoneType type)
        {
            var parameters = new StringBuilder();
            if (type.HasFlag(TelephoneType.Cell)) parameters.Append(";CELL");
            if (type.HasFlag(TelephoneType.Home)) parameters.Append(";HOME");
            if (type.HasFlag(TelephoneType.Work)) parameters.Append(";WORK");
            return parameters.ToString();
        }

        private static string AddressParameters(AddressType type)
        {
            var parameters = new StringBuilder();
            if (type.HasFlag(AddressType.Home)) parameters.Append(";HOME");
            if (type.HasFlag(AddressType.Work)) parameters.Append(";WORK");
            if (type.HasFlag(AddressType.International)) parameters.Append(";INTL");
            return parameters.ToString();
        }

        private static string EmailParameters(EmailType type) => type switch
        {
            EmailType.Smtp => ";INTERNET",
            _ => string.Empty
        };

        private static void WriteIfPresent(StringBuilder builder, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                WriteLine(builder, name, value);
            }
        }

        /// <summary>Writes NAME[;params]:value, switching to quoted-printable UTF-8 when the value is not plain 7-bit text.</summary>
        private static void WriteLine(StringBuilder builder, string nameAndParameters, string value)
        {
            value ??= string.Empty;
            if (NeedsQuotedPrintable(value))
            {
                var prefix = nameAndParameters + ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:";
                builder.Append(prefix);
                AppendQuotedPrintable(builder, NormalizeLineBreaks(value), prefix.Length);
                builder.Append(CrLf);
                return;
            }

            builder.Append(nameAndParameters).Append(':').Append(value).Append(CrLf);
        }

        private static bool NeedsQuotedPrintable(string value)
        {
            foreach (var c in value)
            {
                if (c > 126 || (c < 32 && c != '\t'))
                {
                    return true;
                }
            }

            return false;
        }

        private static string NormalizeLineBreaks(string value) =>
            value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", CrLf);

        /// <summary>
        /// Quoted-printable of the UTF-8 bytes: printable ASCII except '=' stays, all else is =XX; a line
        /// (counting the property name on the first) is kept within 76 characters by soft breaks ("=" CRLF),
        /// and a space or tab before a soft break is encoded.
        /// </summary>
        private static void AppendQuotedPrintable(StringBuilder builder, string value, int firstLineUsed)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            // Characters a line may hold before the soft break's "=".
            const int room = MaxQuotedPrintableLine - 1;
            var lineLength = firstLineUsed;
            for (var i = 0; i < bytes.Length; i++)
            {
                var token = QuotedPrintableToken(bytes[i]);
                var isWhitespace = bytes[i] == (byte)' ' || bytes[i] == (byte)'\t';
                if (isWhitespace)
                {
                    // Whitespace may not end a line: encode it when it is last or when a break follows it.
                    var next = i + 1 < bytes.Length ? QuotedPrintableToken(bytes[i + 1]).Length : 0;
                    if (i == bytes.Length - 1 || lineLength + 1 + next > room)
                    {
                        token = "=" + bytes[i].ToString("X2", CultureInfo.InvariantCulture);
                    }
                }

                if (lineLength + token.Length > room)
                {
                    builder.Append('=').Append(CrLf);
                    lineLength = 0;
                }

                builder.Append(token);
                lineLength += token.Length;
            }
        }

        private static string QuotedPrintableToken(byte b) =>
            b == (byte)'=' || b > 126 || (b < 32 && b != (byte)'\t')
                ? "=" + b.ToString("X2", CultureInfo.InvariantCulture)
                : ((char)b).ToString();

        /// <summary>A component of a structured value: a semicolon inside it is escaped, as is a backslash before one.</summary>
        private static string EscapeComponent(string value) =>
            string.IsNullOrEmpty(value) ? string.Empty : value.Replace("\\;", "\\\\;").Replace(";", "\\;");

        /// <summary>One name of a comma-separated list.</summary>
        private static string EscapeListItem(string value) =>
            value.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;");
    }
}
