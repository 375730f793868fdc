// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
namespace M365.Store;

/// <summary>
/// The drive's content hash: each byte is XORed into a 160-bit value at bit offset 11 times its
/// index (wrapping round), then the content length, little-endian, is XORed into the last 8 bytes.
/// </summary>
public static class QuickXorHash
{
    public static string Compute(byte[] content)
    {
        var value = new byte[20];
        for (long i = 0; i < content.Length; i++)
        {
            var offset = (int)(i * 11 % 160);
            for (var bit = 0; bit < 8; bit++)
            {
                if ((content[i] >> bit & 1) == 1)
                {
                    var position = (offset + bit) % 160;
                    value[position / 8] ^= (byte)(1 << position % 8);
                }
            }
        }

        var length = BitConverter.GetBytes((long)content.Length);
        for (var k = 0; k < 8; k++)
        {
            value[12 + k] ^= length[k];
        }

        return Convert.ToBase64String(value);
    }
}
