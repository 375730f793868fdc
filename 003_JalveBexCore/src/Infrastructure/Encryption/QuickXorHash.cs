namespace JalveBex.Core.Infrastructure.Encryption;

/// <summary>
/// The QuickXorHash of OneDrive and SharePoint (the hash their drive items carry as
/// <c>file.hashes.quickXorHash</c>): every byte is XORed into a 160-bit vector at a position that
/// moves 11 bits per byte, around the vector; the length of the data is XORed into the last 64 bits.
/// Written as base64.
/// </summary>
public sealed class QuickXorHash
{
    private const int WidthInBits = 160;
    private const int Shift = 11;
    private const int BitsInLastCell = 32;

    private readonly ulong[] _data = new ulong[(WidthInBits - 1) / 64 + 1];
    private long _lengthSoFar;
    private int _shiftSoFar;

    public void Append(ReadOnlySpan<byte> bytes)
    {
        unchecked
        {
            var vectorArrayIndex = _shiftSoFar / 64;
            var vectorOffset = _shiftSoFar % 64;
            var iterations = Math.Min(bytes.Length, WidthInBits);

            for (var i = 0; i < iterations; i++)
            {
                var isLastCell = vectorArrayIndex == _data.Length - 1;
                var bitsInVectorCell = isLastCell ? BitsInLastCell : 64;

                // Bytes that are WidthInBits apart land on the same bit position, so they are XORed
                // together first.
                byte xoredByte = 0;
                for (var j = i; j < bytes.Length; j += WidthInBits)
                {
                    xoredByte ^= bytes[j];
                }

                if (vectorOffset <= bitsInVectorCell - 8)
                {
                    _data[vectorArrayIndex] ^= (ulong)xoredByte << vectorOffset;
                }
                else
                {
                    // The byte straddles two cells: its low bits go to this cell, its high bits to
                    // the next one (the first after the last).
                    var nextIndex = isLastCell ? 0 : vectorArrayIndex + 1;
                    _data[vectorArrayIndex] ^= (ulong)xoredByte << vectorOffset;
                    _data[nextIndex] ^= (ulong)xoredByte >> (bitsInVectorCell - vectorOffset);
                }

                vectorOffset += Shift;
                while (vectorOffset >= bitsInVectorCell)
                {
                    vectorArrayIndex = isLastCell ? 0 : vectorArrayIndex + 1;
                    vectorOffset -= bitsInVectorCell;
                    isLastCell = vectorArrayIndex == _data.Length - 1;
                    bitsInVectorCell = isLastCell ? BitsInLastCell : 64;
                }
            }

            _shiftSoFar = (int)((_shiftSoFar + (long)Shift * (bytes.Length % WidthInBits)) % WidthInBits);
        }

        _lengthSoFar += bytes.Length;
    }

    /// <summary>
    /// The hash of what was appended so far; appending may go on afterwards.
    /// </summary>
    public byte[] GetHash()
    {
        var hash = new byte[(WidthInBits - 1) / 8 + 1];
        for (var i = 0; i < _data.Length - 1; i++)
        {
            BitConverter.GetBytes(_data[i]).CopyTo(hash, i * 8);
        }

        var lastCellBytes = hash.Length - (_data.Length - 1) * 8;
        Array.Copy(BitConverter.GetBytes(_data[^1]), 0, hash, (_data.Length - 1) * 8, lastCellBytes);

        var lengthBytes = BitConverter.GetBytes(_lengthSoFar);
        for (var i = 0; i < lengthBytes.Length; i++)
        {
            hash[WidthInBits / 8 - lengthBytes.Length + i] ^= lengthBytes[i];
        }

        return hash;
    }

    public string GetHashBase64() => Convert.ToBase64String(GetHash());

    public static string Compute(ReadOnlySpan<byte> bytes)
    {
        var hash = new QuickXorHash();
        hash.Append(bytes);
        return hash.GetHashBase64();
    }
}
