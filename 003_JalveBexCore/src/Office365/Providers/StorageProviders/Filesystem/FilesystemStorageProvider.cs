/*
 * Implements the storage-provider hooks over a local directory tree, joining each relative name to
 * the root path given at construction. Storing overwrites existing files and creates missing
 * directories. Reading and deleting throw FileNotFoundStorageProviderException for absent paths,
 * and listing walks every subdirectory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Filesystem;

public class FilesystemStorageProvider : StorageProvider
{
    private readonly string _storagePath;

    public FilesystemStorageProvider(ILogger logger, string storagePath) : base(logger)
    {
        _storagePath = storagePath;
    }

    protected override bool CanDeleteRecursive => true;

    protected override async Task StoreAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken)
    {
        var destinationPath = Path.Combine(_storagePath, destinationFilename);
        var directoryPath = Path.GetDirectoryName(destinationPath);
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
        // The old file is deleted first because OpenWrite does not truncate; writing a shorter
        // file over a longer one would otherwise leave stale trailing bytes.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }
        // await using disposes the stream after the copy, flushing it and releasing the handle
        // even when the copy fails or is cancelled.
        await using var destinationStream = File.OpenWrite(destinationPath);
        await sourceStream.CopyToAsync(destinationStream, cancellationToken);
    }

    protected override async Task<Stream> GetReadStreamAsync(string sourceFilename, CancellationToken cancellationToken)
    {
        var sourcePath = Path.Combine(_storagePath, sourceFilename);
        if (!File.Exists(sourcePath))
        {
            // The exception carries the full combined path, not the relative name that was passed
            // in.
            throw new FileNotFoundStorageProviderException(sourcePath, null);
        }
        // The caller owns the returned stream and must dispose it.
        return File.OpenRead(sourcePath);
    }

    protected override Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        var filename = Path.Combine(_storagePath, path);
        // A file is checked before a directory, and a directory is removed with all its contents,
        // matching CanDeleteRecursive being true.
        if (File.Exists(filename))
        {
            File.Delete(filename);
        }
        else if (Directory.Exists(filename))
        {
            Directory.Delete(filename, true);
        }
        else
        {
            throw new FileNotFoundStorageProviderException(filename, null);
        }
        return Task.CompletedTask;
    }

    protected override async Task<List<string>> ListFilesAsync(string path, CancellationToken cancellationToken)
    {
        // A null path becomes empty so that Path.Combine, which throws on null, returns just the
        // root and the whole store is listed.
        if (string.IsNullOrEmpty(path))
        {
            path = string.Empty;
        }
        // Returns full paths rather than names relative to the root, and throws
        // DirectoryNotFoundException if the directory is absent; the enumeration is synchronous
        // and wrapped to fit the async signature.
        return await Directory
            .EnumerateFiles(Path.Combine(_storagePath, path), "*", SearchOption.AllDirectories)
            .ToAsyncEnumerable()
            .ToListAsync(cancellationToken);
    }
}
