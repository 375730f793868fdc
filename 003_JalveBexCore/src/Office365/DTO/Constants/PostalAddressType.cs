/*
 * Postal address type strings, all lowercase: business, home and other.
 */
namespace JalveBex.Core.Office365.DTO.Constants;

public static class PostalAddressType
{
    public const string Business = "business";
    public const string Home = "home";
    public const string Other = "other";
}
