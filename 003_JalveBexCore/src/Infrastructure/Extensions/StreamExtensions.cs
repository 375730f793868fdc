/*
 * Copies a stream from its current position into a new in-memory buffer and returns the bytes,
 * with async and blocking variants.
 */
namespace JalveBex.Core.Infrastructure.Extensions;

public static class StreamExtensions
{
    public static async Task<byte[]> ToByteArrayAsync(this Stream input, CancellationToken cancellationToken)
    {
        await using var ms = new MemoryStream();
        await input.CopyToAsync(ms, cancellationToken);
        return ms.ToArray();
    }

    public static byte[] ToByteArray(this Stream input)
    {
        using var ms = new MemoryStream();
        input.CopyTo(ms);
        return ms.ToArray();
    }
}
