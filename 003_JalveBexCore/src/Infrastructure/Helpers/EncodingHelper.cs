using System.Text;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class EncodingHelper
{
    /// <summary>
    /// Throws FormatException on invalid or unpadded Base64. Run PaddingToken first on unpadded
    /// tokens.
    /// </summary>
    public static string DecodeBase64(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        return Encoding.UTF8.GetString(bytes);
    }
    
    /// <summary>
    /// when len % 4 != 0, decoding will be incorrect, because we must have padding
    /// </summary>
    public static string PaddingToken(string base64)
    {
        while (base64.Length % 4 != 0)
        {
            base64 += "=";
        }

        return base64;
    }
}
