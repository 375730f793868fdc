/*
 * Translates identifiers between two character forms by swapping '_' with '+' and '-' with '/', in
 * either direction; 'a_b-c' becomes 'a+b/c'.
 */
using static System.Net.Mime.MediaTypeNames;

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
