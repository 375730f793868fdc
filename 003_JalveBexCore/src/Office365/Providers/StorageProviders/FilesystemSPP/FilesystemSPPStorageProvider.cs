/*
 * File-system provider that also opens read streams from SPPStreamParameters: it builds a path
 * from the parameters and reads it through the inherited by-name read.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Providers.StorageProviders.Filesystem;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StorageProviders.FilesystemSPP;

public class FilesystemSPPStorageProvider : FilesystemStorageProvider, IReadStreamProvider<SPPStreamParameters>
{
    private readonly string _storagePath;
    public FilesystemSPPStorageProvider(ILogger logger, string storagePath) : base(logger, storagePath)
    {
        _storagePath = storagePath;
    }

    public async Task<Stream> GetReadStreamAsync(SPPStreamParameters parameters, CancellationToken cancellationToken)
    {
        var path = parameters.Path.TrimStart('/');
        // For example, Filename "report", extension "docx" and Name "report.docx" give
        // "report.docx"; a null extension or a non-matching Name uses Filename alone.
        var name = parameters.FileExtension == null
            ? parameters.Filename
            : parameters.Name.EndsWith(parameters.FileExtension)
                ? $"{parameters.Filename}.{parameters.FileExtension}"
                : parameters.Filename;
        // The result already contains the root; when the root is absolute, the base's Path.Combine
        // keeps this path unchanged.
        var sourceFilename = Path.Combine(_storagePath, path, name);
        return await GetReadStreamAsync(sourceFilename, cancellationToken);
    }
}
