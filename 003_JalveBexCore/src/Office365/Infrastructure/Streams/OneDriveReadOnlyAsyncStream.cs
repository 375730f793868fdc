/*
 * Wraps a download stream so that callers can read it forward once, while it reports the Length
 * and MIME type the constructor was given. Position counts the bytes actually read, and disposing
 * the wrapper also disposes the wrapped stream.
 */
namespace JalveBex.Core.Office365.Infrastructure.Streams;

/// <summary>
/// The content of a drive item as downloaded: read forward only, with the item's size as its
/// Length (the download itself does not know it) and the item's MIME type.
/// </summary>
public sealed class OneDriveReadOnlyAsyncStream : Stream
{
    private readonly Stream _content;
    /// <summary>
    /// Grows by what each read returns, so it matches Length at the end only if the download
    /// delivers exactly the stated size.
    /// </summary>
    private long _position;

    public OneDriveReadOnlyAsyncStream(Stream content, long length, string mimeType)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        Length = length;
        MimeType = mimeType;
    }

    public string MimeType { get; }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    /// <summary>
    /// Taken as given and never checked against the bytes read.
    /// </summary>
    public override long Length { get; }

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = _content.Read(buffer, offset, count);
        _position += read;
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await _content.ReadAsync(buffer, cancellationToken);
        _position += read;
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // Routes through the Memory overload so that both overloads advance _position alike; for
        // example, a read asking for 4096 bytes that returns 1000 adds 1000.
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The wrapper owns the download stream, which must not be used after this.
            _content.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _content.DisposeAsync();
        await base.DisposeAsync();
    }
}
