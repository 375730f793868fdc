/*
 * Declares an async save of a stream described by a FileMetadataResponse; token, mode and access
 * are optional, defaulting to null, Create and Write.
 */
using JalveBex.Core.SelridorRestComunication.DTO.Response;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers
{
    public interface IFileSystemProvider
    {
        public Task SaveAsync(Stream stream, FileMetadataResponse metadata, CancellationToken? token = null, FileMode mode = FileMode.Create, FileAccess access = FileAccess.Write);
    }
}
