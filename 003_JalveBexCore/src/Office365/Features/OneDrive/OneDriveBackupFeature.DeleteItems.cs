/*
 * Builds an Akka Streams stage that deletes the stored protected-object record for each OneDrive
 * change it receives. Each input tuple holds the last stored version, the current DriveItem, the
 * change type and a reference object, whose Guid is sent to the cloud REST service. The output
 * keeps the first three, adds the delete result, a false flag and any caught exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Http;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services.Api;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature
    : BackupFeatureAkkaBase<DriveItem,
        DriveItem>,
    IBackupTask
{
    private Flow<(ProtectedObjectDetails, DriveItem, Office365ChangeType,
        ProtectedObjectDetails), (ProtectedObjectDetails, DriveItem, Office365ChangeType, bool, bool, Exception),
        NotUsed> DeleteItemFlow(CancellationToken cancellationToken)
    {
        Flow<(ProtectedObjectDetails LastVersion, DriveItem CurrentVersion, Office365ChangeType ChangeType,
                ProtectedObjectDetails ReferenceObject), (ProtectedObjectDetails LastVersion, DriveItem
                CurrentVersion, Office365ChangeType ChangeType, ProtectedObjectDetails ReferenceObject), NotUsed>
            deleteFlow = Flow.Create<(ProtectedObjectDetails LastVersion, DriveItem CurrentVersion,
                Office365ChangeType ChangeType, ProtectedObjectDetails ReferenceObject)>();

        // A parallelism of 1 runs the deletes one at a time, so output order matches input order.
        return deleteFlow.SelectAsync(1, async current =>
        {
            try
            {
                // A null reference object throws here and takes the same catch path as a failed
                // delete.
                ArgumentNullException.ThrowIfNull(current.ReferenceObject, "current.LastVersion");

                var deleted = await _cloudRestService.DeleteProtectedObjectAsync(current.ReferenceObject.Guid, cancellationToken);
                return (current.LastVersion, current.CurrentVersion, current.ChangeType, deleted, false, (Exception)null);
            }
            catch (Exception ex)
            {
                // Interrupting errors are rethrown, which fails the stream instead of emitting an
                // element.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(DeleteItemFlow));
                // Other errors are logged and recorded against the item id, and the element still
                // continues downstream with deleted set to false.
                ErrorHandler.SetError(current.CurrentVersion.Id, ex);

                return (current.LastVersion, current.CurrentVersion, current.ChangeType, false, false, ex);
            }
        });
    }
}
