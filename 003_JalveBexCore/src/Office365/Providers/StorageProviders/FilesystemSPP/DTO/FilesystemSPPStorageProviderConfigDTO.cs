/*
 * Same JSON shape as the file-system configuration, including the required storagePath, but it
 * reports type FILE_SYSTEM_SPP.
 */
using JalveBex.Core.Office365.Providers.StorageProviders.Filesystem.DTO;

namespace JalveBex.Core.Office365.Providers.StorageProviders.FilesystemSPP.DTO;

public class FilesystemSPPStorageProviderConfigDTO : FilesystemStorageProviderConfigDTO
{
    public override StorageProviderType Type => StorageProviderType.FILE_SYSTEM_SPP;
}
