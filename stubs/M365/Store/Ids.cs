// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Ids of the stand-in: made from a key so that one tenant file always gives the same ids.
using System.Security.Cryptography;
using System.Text;

namespace M365.Store;

public static class Ids
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static byte[] Hash(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key));

    /// <summary>
    /// An Exchange item or folder id in the EWS form (standard base64, with '+' and '/'). Graph shows the
    /// same id with '_' and '-' (see <see cref="ToGraph"/>), as the agent's EwsConverter expects.
    /// </summary>
    public static string Exchange(string key)
    {
        var bytes = new byte[45];
        bytes[0] = 0x00;
        bytes[1] = 0x03; // "AAMk..." like the ids of Exchange Online
        bytes[2] = 0x24;
        Hash("a:" + key).CopyTo(bytes, 3);
        Hash("b:" + key).AsSpan(0, 10).CopyTo(bytes.AsSpan(35));
        return Convert.ToBase64String(bytes);
    }

    public static string ToGraph(string exchangeId) => exchangeId?.Replace("+", "_").Replace("/", "-");

    /// <summary>Either form to the EWS form (ids of the stand-in never hold '_' or '-' in that form).</summary>
    public static string FromGraph(string graphId) => graphId?.Replace("_", "+").Replace("-", "/");

    public static Guid Guid(string key)
    {
        var bytes = Hash("g:" + key).AsSpan(0, 16).ToArray();
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    /// <summary>A drive id like OneDrive for Business ("b!" and URL-safe base64).</summary>
    public static string Drive(string key) =>
        "b!" + Convert.ToBase64String(Hash("d:" + key).Concat(Hash("e:" + key).Take(15)).ToArray()).Replace('+', '-').Replace('/', '_');

    /// <summary>A drive item id ("01" and 32 base32 letters).</summary>
    public static string DriveItem(string key)
    {
        var hash = Hash("i:" + key);
        var text = new StringBuilder("01");
        for (var n = 0; n < 32; n++)
        {
            text.Append(Base32[hash[n] % 32]);
        }

        return text.ToString();
    }

    /// <summary>A Teams thread id, e.g. 19:...@thread.tacv2.</summary>
    public static string Thread(string key, string suffix) => "19:" + Convert.ToHexString(Hash("t:" + key).AsSpan(0, 16)).ToLowerInvariant() + "@" + suffix;

    public static string ETag(string id, long version) => $"\"{{{Guid(id).ToString().ToUpperInvariant()}}},{version}\"";
}
