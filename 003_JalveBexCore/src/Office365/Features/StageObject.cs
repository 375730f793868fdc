using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// One item after staging: its container, the item, its change and the reference object it came
/// with; the external id, whether its content is staged (BackedUp), the protected object and
/// version the server gave it, whether it was skipped, the error that stopped it and the staged
/// file. Unstaged items carry empty guids and no file.
/// </summary>
public sealed record StageObject<T>(
    ProtectedObjectDetails Container,
    T Item,
    Office365ChangeType ChangeType,
    ProtectedObjectDetails UploadMetadataProtectedObject,
    string ExternalSourceId,
    bool BackedUp,
    string Guid,
    string VersionGuid,
    bool Skipped,
    Exception Exception = null,
    string StagingFile = null) : IStageObject
{
    public string StageFilename => StagingFile;

    /// <summary>
    /// Size of the staged file; 0 when nothing is staged.
    /// </summary>
    public long Size => !string.IsNullOrEmpty(StagingFile) && File.Exists(StagingFile) ? new FileInfo(StagingFile).Length : 0L;
}
