using System;
using System.Security.Cryptography;
using System.Text;

namespace JalveBex.Core.Infrastructure.Encryption;

/// <summary>
/// Encrypts the agent's stored password with AES under a key bound to this machine. Each call
/// draws a new IV, which is written in front of the ciphertext; the result is base64 text.
/// </summary>
public static class StringEncryption
{
    private static readonly byte[] Key =
        SHA256.HashData(Encoding.UTF8.GetBytes("JalveBex.Core.Data:" + Environment.MachineName));

    public static string EncryptString(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV);
        var result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return Convert.ToBase64String(result);
    }

    public static string DecryptString(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = data.AsSpan(0, aes.BlockSize / 8).ToArray();
        var plain = aes.DecryptCbc(data.AsSpan(iv.Length), iv);
        return Encoding.UTF8.GetString(plain);
    }
}
