/*
 * Copies a stream into a file named by the metadata's TempFileName under its Path, creating the
 * directory first. It then checks that the file is as long as the source. A disk-full failure
 * becomes DeviceOutOfSpaceException; other exceptions pass through unchanged.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestComunication.DTO.Response;

namespace JalveBex.Core.Office365.Providers
{
    public class FileSystemProvider : IFileSystemProvider
    {
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes per copy chunk.
        /// </summary>
        private const int BufferSize = 4 * 1024 * 1024;

        public async Task SaveAsync(Stream stream, FileMetadataResponse metadata, CancellationToken? token = default,
            FileMode mode = FileMode.Create, FileAccess access = FileAccess.Write)
        {
            try
            {
                if (stream == null) throw new ArgumentNullException(nameof(stream));
                if (metadata == null) throw new ArgumentNullException(nameof(metadata));

                Directory.CreateDirectory(metadata.Path);

                await using var fs = new FileStream(Path.Combine(metadata.Path, metadata.TempFileName),
                    mode,
                    access);

                // A null token falls back to CancellationToken.None, so the copy cannot be
                // cancelled.
                await stream.CopyToAsync(fs, BufferSize, token ?? CancellationToken.None);

                // This compares whole lengths, so it holds only when the file starts empty and the
                // source is read from position 0. A non-seekable source throws on Length.
                if (fs.Length != stream.Length)
                    throw new InvalidFileSizeException("Files size don't match.");
            }
            catch (Exception ex) when (IsDeviceOutOfSpaceException(ex))
            {
                throw new DeviceOutOfSpaceException("Out of disk space.", ex);
            }
        }

        #region Exception handling

        private bool IsDeviceOutOfSpaceException(Exception ex)
        {
            // The name marks the disk-full HRESULT. unchecked lets the hex literal, which is above
            // int.MaxValue, wrap to a negative int for the comparison.
            const int HR_ERROR_DISK_FULL = unchecked((int)0x80070070);

            return ex.HResult == HR_ERROR_DISK_FULL;
        }

        #endregion
    }
}
