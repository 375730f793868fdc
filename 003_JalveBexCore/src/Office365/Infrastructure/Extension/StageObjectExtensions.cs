/*
 * Turns a staged object into a save-confirmation request with its backed-up flag, guid, version
 * guid and size. It throws InvalidOperationException when either guid is null.
 */
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Providers.StageProviders;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class StageObjectExtensions
{
    public static ConfirmationSaveFileRequest ToConfirmationSaveFileRequest(this IStageObject stageObject)
    {
        var request = new ConfirmationSaveFileRequest(
            stageObject.BackedUp,
            stageObject.Guid ?? throw new InvalidOperationException("Missing guid"),
            stageObject.VersionGuid ?? throw new InvalidOperationException("Missing version guid"),
            stageObject.Size
        );

        return request;
    }
}
