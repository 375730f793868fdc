/*
 * Stores downloaded files in a staging directory and serves them back for restore. SaveAsync
 * copies a source stream into a checksumming file stream and rejects a mismatch in length or
 * quickXorHash; on any failure it deletes the partial file. GetReadStreamAsync first waits on a
 * BatchObjectStreamProvider, which has the cloud service restore the object as part of a batch,
 * and then opens the staged file. FinishWithStream passes the version GUID on so that completion
 * is reported in a later batch. Each file path nests the first three character pairs of the object
 * GUID as directories under StagePath, followed by the version GUID.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Encryption;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Streams;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Services.StagingMonitor;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StageProviders
{
    public class FilesystemStageProvider : IStageProvider
    {
        public delegate IStageProvider Factory(ILogger logger, ICloudRestService cloudService, string stagePath);

        /// <summary>
        /// Copy buffer of 4 MiB for each CopyToAsync read.
        /// </summary>
        private const int BufferSize = 4 * 1024 * 1024;
        private readonly ILogger _logger;
        private readonly BatchObjectStreamProvider _objectProvider;
        private readonly IStagingSpaceMonitorService _stagingSpaceMonitorService;

        /// <summary>
        /// Matches the batch provider's limit of 100 requests per call.
        /// </summary>
        public int BatchSize => BatchObjectStreamProvider.BufferSize;

        public string StagePath { get; }

        public FilesystemStageProvider(ILogger logger, ICloudRestService cloudService, IStagingSpaceMonitorService stagingSpaceMonitorService, 
            string stagePath)
        {
            _logger = logger;
            _objectProvider = new BatchObjectStreamProvider(_logger, cloudService);
            _stagingSpaceMonitorService = stagingSpaceMonitorService;
            StagePath = stagePath;
        }

        public void Dispose()
        {
            // Blocks until the batch worker has been cancelled and has exited.
            _objectProvider.DisposeAsync().GetAwaiter().GetResult();
        }

        public Task SaveAsync(Stream stream, FileMetadataResponse metadata, CancellationToken token)
        {
            return SaveAsync(stream, metadata, null, token);
        }

        public async Task SaveAsync(Stream stream, FileMetadataResponse metadata, string? quickXorHash, CancellationToken token)
        {
            // Declared outside the try so the catch blocks can delete whatever was created. It
            // stays null if failure comes before the name is built, and RemoveFileIfExists ignores
            // null.
            string? filename = null;

            try
            {
                ArgumentNullException.ThrowIfNull(stream);
                ArgumentNullException.ThrowIfNull(metadata);
                // Awaited before any file is created, so the write starts only once the monitor
                // allows it.
                await _stagingSpaceMonitorService.CheckAndWaitForStagingSpace(StagePath);

                filename = GetStageFilename(metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid);

                // Creates every missing level of the nested GUID path and leaves existing levels
                // alone.
                Directory.CreateDirectory(Path.GetDirectoryName(filename)!);

                await using var fs = new ChecksumFileStream(filename, FileMode.Create, FileAccess.Write);
                await stream.CopyToAsync(fs, BufferSize, token);

                // Reading Length needs a stream that reports one; otherwise the getter throws, and
                // the general catch removes the file.
                if (fs.Length != stream.Length)
                {
                    this.RemoveFileIfExists(filename);
                    throw new InvalidFileSizeException("Files size don't match.");
                }

                // The hash comparison is skipped when no hash is given, as happens through the
                // three-argument overload.
                if (quickXorHash != null)
                {
                    if (fs.QuickXorHash != quickXorHash)
                    {
                        // Office files read from OneDrive get an exception that carries their MIME
                        // type.
                        if (stream is OneDriveReadOnlyAsyncStream oneDriveStream && oneDriveStream.MimeType.IsOfficeFile())
                        {
                            throw new Infrastructure.Exceptions.HashMismatchException(quickXorHash, fs.QuickXorHash, oneDriveStream.MimeType);
                        }

                        throw new Infrastructure.Exceptions.HashMismatchException(quickXorHash, fs.QuickXorHash);
                    }
                }
            }
            catch (Exception ex) when (IsDeviceOutOfSpaceException(ex))
            {
                // Out-of-space failures are wrapped in DeviceOutOfSpaceException. The filter is
                // checked first, so the general catch handles everything else, including this
                // method's own size and hash exceptions.
                this.RemoveFileIfExists(filename);
                throw new DeviceOutOfSpaceException("Out of disk space.", ex);
            }
            catch
            {
                this.RemoveFileIfExists(filename);
                throw;
            }
        }

        private static bool IsDeviceOutOfSpaceException(Exception ex)
        {
            return ex.HResult == -2147024784; // System.Runtime.InteropServices.COMException (0x80070070): There is not enough space on the disk. (0x80070070)
        }

        public string GetStageFilename(string guid, string versionGuid)
        {
            ArgumentNullException.ThrowIfNull(guid);
            ArgumentNullException.ThrowIfNull(versionGuid);

            // Example: STAGE-FILES/0b/af/1f/9ece8942dbae50c45ceb6c5fc8/72e1cc245c3749cbaaa3c7707ee934
            return Path.Combine(StagePath, GetPathFromGuid(guid), versionGuid);
        }

        public void RemoveFileIfExists(string path)
        {
            RemoveFileIfExists(_logger, path);
        }

        public static void RemoveFileIfExists(ILogger logger, string? path)
        {
            if (path == null) return;

            try
            {
                // Failures other than a missing file are logged but not rethrown, so cleanup never
                // replaces the exception being handled.
                File.Delete(path);
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
                logger.ErrorWithSource(e, "has thrown an exception", nameof(FilesystemStageProvider), nameof(RemoveFileIfExists));
            }
        }

        public async Task<Stream> GetReadStreamAsync(GuidStreamParameters parameters, CancellationToken cancellationToken)
        {
            // Waits until the object's restore job has ended; a failed submission is rethrown from
            // here.
            await _objectProvider.WaitForObject(parameters, cancellationToken);

            var filename = GetStageFilename(parameters.Guid, parameters.VersionGuid);
            // A job that ends without producing the file is reported as FileNotFoundException.
            if (!File.Exists(filename))
                throw new FileNotFoundException(filename);

            // The caller owns the returned stream and must dispose it.
            return File.OpenRead(filename);
        }

        public void FinishWithStream(string versionGuid)
        {
            _objectProvider.FinishWithStream(versionGuid);
        }

        internal static string GetPathFromGuid(string guid)
        {
            // Needs at least six characters; a shorter value makes the range or Substring throw
            // ArgumentOutOfRangeException.
            ArgumentNullException.ThrowIfNull(guid);

            // Example: '0baf1f9ece8942dbae50c45ceb6c5fc8' to '0b/af/1f/9ece8942dbae50c45ceb6c5fc8'
            return Path.Combine(guid[..2], guid.Substring(2, 2), guid.Substring(4, 2), guid[6..]);
        }
    }
}
