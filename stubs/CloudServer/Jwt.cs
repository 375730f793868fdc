// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// The login token: a three-part JWT (HS256) whose payload the agent reads with standard base64.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed class Jwt
{
    private const string Issuer = "jalvebex-cloudserver-standin";
    private readonly byte[] _key;

    public Jwt(byte[] key)
    {
        _key = key;
    }

    /// <summary>
    /// The agent decodes the payload with Convert.FromBase64String after adding '=' padding, so the
    /// payload must not contain the base64url characters '-' and '_'. Base64 of ASCII text can only
    /// give '+' or '/' (whose base64url forms are '-' and '_') from a '>', '?' or '~' in the third byte
    /// of a group; the claims below have none, and should one appear (a future claim, say) a padding
    /// claim shifts the text until the encoding is free of them. Then base64 and base64url agree.
    /// </summary>
    public string Create(string agentGuid, long iat, long exp)
    {
        const string header = "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9"; // {"alg":"HS256","typ":"JWT"}
        string payload = null;
        for (var pad = 0; pad < 64; pad++)
        {
            var claims = new JsonObject
            {
                ["sub"] = agentGuid,
                ["guid"] = agentGuid,
                ["iss"] = Issuer,
                ["ver"] = 1,
                ["iat"] = iat,
                ["exp"] = exp
            };
            if (pad > 0)
            {
                claims["pad"] = new string('x', pad);
            }

            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToJsonString())).TrimEnd('=');
            if (payload.IndexOfAny(['+', '/']) < 0)
            {
                break;
            }
        }

        var signature = Sign(header + "." + payload);
        return header + "." + payload + "." + signature;
    }

    /// <summary>Returns the agent guid of a valid, unexpired token, otherwise null.</summary>
    public string Validate(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        var expected = Sign(parts[0] + "." + parts[1]);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }

        try
        {
            var p = parts[1].Replace('-', '+').Replace('_', '/');
            while (p.Length % 4 != 0)
            {
                p += "=";
            }

            var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p)));
            var exp = claims.Long("exp") ?? 0;
            if (exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return null;
            }

            return claims.Str("guid");
        }
        catch
        {
            return null;
        }
    }

    private string Sign(string data)
    {
        using var h = new HMACSHA256(_key);
        return Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(data)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
