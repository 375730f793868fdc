/*
 * Swaps characters between Graph and EWS id forms, for example "a_b-c" to "a+b/c" and back.
 */
namespace JalveBex.Core.Office365.Infrastructure.Converters;

public static class EwsConverter
{
    public static string ConvertToEwsIdFormat(string id)
    {
        return id.Replace("_", "+").Replace("-", "/");
    }

    public static string ConvertToGraphIdFormat(string id)
    {
        return id.Replace("+", "_").Replace("/", "-");
    }
}
