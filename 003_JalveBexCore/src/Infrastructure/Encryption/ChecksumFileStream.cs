namespace JalveBex.Core.Infrastructure.Encryption;

/// <summary>
/// A file stream that computes the QuickXorHash of everything written through it, so a staged file
/// is checked without being read again.
/// </summary>
public sealed class ChecksumFileStream : FileStream
{
    private readonly QuickXorHash _hash = new();

    public ChecksumFileStream(string path, FileMode mode, FileAccess access)
        : base(path, mode, access)
    {
    }

    /// <summary>
    /// Base64 QuickXorHash of the bytes written so far.
    /// </summary>
    public string QuickXorHash => _hash.GetHashBase64();

    public override void Write(byte[] buffer, int offset, int count)
    {
        _hash.Append(buffer.AsSpan(offset, count));
        base.Write(buffer, offset, count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        _hash.Append(buffer);
        base.Write(buffer);
    }

    public override void WriteByte(byte value)
    {
        _hash.Append([value]);
        base.WriteByte(value);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        _hash.Append(buffer.Span);
        return base.WriteAsync(buffer, cancellationToken);
    }
}
