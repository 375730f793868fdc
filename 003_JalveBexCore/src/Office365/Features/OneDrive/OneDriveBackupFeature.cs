/*
 * Decides, for each OneDrive item from Microsoft Graph, how its stored protected-object record
 * must change for the backup. ExecuteDriveFolderAction builds an Akka Streams flow that takes the
 * item, its change type, the stored record and the resolved parent record. It updates the record's
 * deletion state, parent, name and versioning settings in place. It emits the item with flags for
 * a folder versioning change and a forced version save, or with the exception caught. The static
 * predicates compare the Graph item with the record by external id, name, parent Guid and last
 * write time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Akka;
using JalveBex.Core.Infrastructure.Akka.Messages.Protected.Report;
using JalveBex.Core.Infrastructure.Akka.Messages.Protected.Settings;
using JalveBex.Core.Infrastructure.Akka.Tree;
using JalveBex.Core.Infrastructure.Breakers;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Security;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Features.OneDrive.DriveUtils;
using JalveBex.Core.Office365.Infrastructure.Clients.Graph;
using JalveBex.Core.Office365.Infrastructure.Clients.Graph.Hooks.Retry;
using JalveBex.Core.Office365.Infrastructure.Clients.Graph.Models;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Identities;
using JalveBex.Core.Office365.Infrastructure.Identities.Graph;
using JalveBex.Core.Office365.Infrastructure.Serialization;
using JalveBex.Core.Tasks;
using JalveBex.Core.Utils;
using DriveItem = Microsoft.Graph.DriveItem;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    /// <summary>
    /// Output tuple: the item, the change type to apply, whether the folder's versioning settings
    /// differed from its working container, whether a new version must be saved, and any caught
    /// exception.
    /// </summary>
    private Flow<(DriveItem item, Office365ChangeType eventType, ProtectedObjectDetails? lastVersion, ProtectedObjectDetails parent),
            (DriveItem item, Office365ChangeType eventType, bool containerVersioningChanged, bool force, Exception error), NotUsed>
        ExecuteDriveFolderAction(ICloudTask task, LockingList<ProtectedObjectDetails> workingContainers)
    {
        return Flow
            .Create<(DriveItem item, Office365ChangeType eventType, ProtectedObjectDetails? lastVersion,
                ProtectedObjectDetails parent)>()
            .SelectAsync(1, async input =>
            {
                var (osObject, eventType, lastVersion, parent) = input;

                // Without a stored record, a None or Deleted item was never backed up and passes
                // through unflagged. Anything else passes on as Created, with no record to update.
                if (!IsExists(lastVersion))
                {
                    if (eventType is Office365ChangeType.None or Office365ChangeType.Deleted)
                    {
                        return (osObject, eventType, false, false, default(Exception));
                    }

                    return (osObject, Office365ChangeType.Created, false, false, default(Exception));
                }

                try
                {
                    ArgumentNullException.ThrowIfNull(osObject);

                    var currentName = osObject.Name;
                    var exists = IsExists(lastVersion);
                    var deleted = IsDeleted(osObject);
                    var moved = IsMoved(osObject, lastVersion, parent);
                    var renamed = IsRenamed(osObject, lastVersion);
                    var force = false;

                    // Copies the Graph deletion state onto the record whenever they disagree, so
                    // an item that lost its Deleted facet is also marked not deleted.
                    if (deleted != IsRemoved(lastVersion))
                    {
                        lastVersion.Deleted = deleted;
                        lastVersion.SetChanged(true);
                    }

                    // A move combined with a rename is not applied field by field; the record is
                    // flagged to save a whole new version instead.
                    if (deleted && !IsRemoved(lastVersion) ||
                        moved && renamed)
                    {
                        lastVersion.ForceSaveVersion = true;
                        lastVersion.SetChanged(true);
                        force = true;
                    }
                    else
                    {
                        // A lone move or rename is written onto the record; if the item then
                        // matches it in every compared field, it leaves with no flags and is not
                        // counted as processed.
                        if (moved)
                        {
                            lastVersion.Parent = parent;
                            lastVersion.SetChanged(true);
                        }

                        if (renamed)
                        {
                            lastVersion.Name = currentName;
                            lastVersion.SetChanged(true);
                        }
                        
                        if (IsSynchronized(osObject, lastVersion, parent))
                        {
                            return (osObject, eventType, false, false, default(Exception));
                        }
                    }

                    var containerVersioningChanged = false;
                    if (osObject.Folder != null)
                    {
                        // The working container with the same Guid supplies versioning settings;
                        // for example, MaxRevisions 5 on the record and 10 on the container gives
                        // true only when Changed.HasValue() is false on the record.
                        if (exists && workingContainers.FirstOrDefault(x => x.Guid == lastVersion.Guid) is { } foundContainer)
                        {
                            var versioningChanged = lastVersion.ForceVersioningActivated != foundContainer.ForceVersioningActivated ||
                                                    lastVersion.MaxRevisions != foundContainer.MaxRevisions;
                            
                            
                            lastVersion.ForceVersioningActivated = foundContainer.ForceVersioningActivated;
                            lastVersion.MaxRevisions = foundContainer.MaxRevisions;
                            
                            containerVersioningChanged = versioningChanged && !lastVersion.Changed.HasValue();
                        }
                        else
                        {
                            // A folder with no matching working container is marked changed.
                            lastVersion.SetChanged(true);
                        }
                    }
                    else if (osObject.File != null)
                    {
                        // Stored LastWriteDate is compared with LastModifiedDateTime in Unix
                        // milliseconds; stored 1000 against a current 2000 marks the record
                        // changed and forces a new version.
                        if (!exists)
                        {
                            lastVersion.SetChanged(true);
                        }
                        else if (lastVersion.LastVersion.LastWriteDate !=
                                 ((DateTimeOffset)osObject.FileSystemInfo.LastModifiedDateTime!.Value.UtcDateTime)
                                     .ToUnixTimeMilliseconds())
                        {
                            lastVersion.SetChanged(true);
                            lastVersion.ForceSaveVersion = true;
                            force = true;
                        }
                    }

                    // Items that return early, as synchronized, without a record or with an error,
                    // skip this counter.
                    OperationManager.IncreaseProcessed();

                    return (osObject, eventType, containerVersioningChanged, force, default(Exception));
                }
                catch (Exception ex) //NOSONAR
                {
                    // Any failure, including a file without LastModifiedDateTime, is returned in
                    // the tuple with change type None rather than failing the stream, so later
                    // stages must check the error slot.
                    return (osObject, Office365ChangeType.None, false, false, ex);
                }
            });
    }

    private static bool IsDeleted(DriveItem item) => item.Deleted != null;

    /// <summary>
    /// NotNullWhen(true) lets the compiler treat lastVersion as non-null after a true result.
    /// </summary>
    private static bool IsExists([NotNullWhen(true)] ProtectedObjectDetails? lastVersion)
    {
        return lastVersion != null;
    }

    /// <summary>
    /// Moved means the same external id, but the record's parent Guid differs from the resolved
    /// parent's.
    /// </summary>
    private static bool IsMoved(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
    {
        return item.Id == lastVersion.ExternalSourceId && lastVersion.ParentGuid != parent.Guid;
    }

    private static bool IsRemoved(ProtectedObjectDetails item)
    {
        return item.Deleted;
    }

    /// <summary>
    /// Renamed means the same external id with a different name, compared ordinally and
    /// case-sensitively.
    /// </summary>
    private static bool IsRenamed(DriveItem item, ProtectedObjectDetails lastVersion)
    {
        return item.Id == lastVersion.ExternalSourceId && item.Name != lastVersion.Name;
    }

    /// <summary>
    /// Needs id, name, deletion state, parent external id and parent Guid to match; by operator
    /// precedence any folder then passes, while a file also needs an equal last write time and
    /// throws without LastModifiedDateTime.
    /// </summary>
    private bool IsSynchronized(DriveItem item, ProtectedObjectDetails? lastVersion, ProtectedObjectDetails parent) =>
        item.Id == lastVersion?.ExternalSourceId &&
        item.Name == lastVersion.Name &&
        IsDeleted(item) == lastVersion.Deleted &&
        item.ParentReference.Id == parent?.ExternalSourceId &&
        lastVersion.ParentGuid == parent.Guid &&
        (item.Folder != null || item.File != null &&
            ((DateTimeOffset)(item.FileSystemInfo.LastModifiedDateTime ??
                throw new InvalidOperationException("Missing LastModifiedDateTime")).UtcDateTime)
            .ToUnixTimeMilliseconds() == lastVersion.LastVersion.LastWriteDate);
}
