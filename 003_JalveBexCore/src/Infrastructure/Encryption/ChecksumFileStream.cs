/*
 * Wraps a FileStream so that every buffer passed to Write or WriteAsync is fed to a QuickXorHash
 * just before it goes to the file. The hash therefore follows the order of the write calls.
 * Reading, seeking and resizing are refused, so nothing can reach or move through the file except
 * appends. Bytes the file held before it was opened are not hashed.
 */
namespace JalveBex.Core.Infrastructure.Encryption;

/// <summary>
/// A file written through a stream that computes the QuickXorHash of everything written, so a
/// staged file is checked without being read again.
/// </summary>
public sealed class ChecksumFileStream(string path, FileMode mode, FileAccess access) : Stream
{
    private readonly FileStream _file = new(path, mode, access);
    private readonly QuickXorHash _hash = new();

    /// <summary>
    /// Base64 QuickXorHash of the bytes written so far.
    /// </summary>
    public string QuickXorHash => _hash.GetHashBase64();

    public override bool CanRead => false;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length => _file.Length;

    public override long Position
    {
        get => _file.Position;
        // Moving the position would let later writes land over bytes already hashed, and the hash
        // would no longer match the file.
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // The buffer is hashed before the file write, so a write that throws has still been
        // counted in the hash.
        _hash.Append(buffer);
        _file.Write(buffer);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The span is hashed when the call is made; the returned task reports only the file write,
        // which may finish later.
        _hash.Append(buffer.Span);
        return _file.WriteAsync(buffer, cancellationToken);
    }

    public override void Flush() => _file.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _file.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _file.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Only the file is released; the hash object is untouched, so QuickXorHash can still be read
    /// after the stream is closed.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await _file.DisposeAsync();
        await base.DisposeAsync();
    }
}
