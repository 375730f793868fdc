namespace JalveBex.Core.Infrastructure.Helpers;

public static class StringsUtils
{
    /// <summary>
    /// Encodes URL using WebUtility and replaces special chars with their encoded forms,
    /// keeping '/' as is (%2F -> '/')
    /// Useful for sharepoint/onedrive urls
    /// </summary>
    public static string RawUrlEncode(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
	    
        // WebUtility.UrlEncode writes spaces as '+' and leaves ! * ( ) unescaped. These
        // replacements turn them into percent forms. '/' is restored so path separators survive.
        return System.Net.WebUtility.UrlEncode(url)
            .Replace("+", "%20")
            .Replace("'", "%27")
            .Replace("!", "%21")
            .Replace("*", "%2A")
            .Replace("(", "%28")
            .Replace(")", "%29")
            .Replace(":", "%3a")
            .Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
    }
}
