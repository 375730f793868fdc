/*
 * Reports two differing hashes. The source and destination hashes, and an optional MIME value, are
 * kept both as properties and in the message.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class HashMismatchException : Exception
{
    /// <summary>
    /// The mime text is added to the message only when it is not null, so an empty string still
    /// adds an empty "mime ''" part.
    /// </summary>
    public HashMismatchException(string sourceHash, string destinationHash, string? mime = null)
        : base(mime == null ? $"Source hash: '{sourceHash}', Destination hash: '{destinationHash}'"
            : $"Source hash: '{sourceHash}', Destination hash: '{destinationHash}' mime '{mime}'")
    {
        SourceHash = sourceHash;
        DestinationHash = destinationHash;
        Mime = mime;
    }

    public string SourceHash { get; }
    public string DestinationHash { get; }
    public string? Mime { get; }
}

/// <summary>
/// Has no access modifier, so it is internal; its message names the object whose hash is missing.
/// </summary>
class HashMissingException : Exception
{
    public HashMissingException(string objectId) : base($"Hash for file: '{objectId}' is missing")
    {
    }
}
