/*
 * Converts between the cloud service's transport models and the core's internal models: site
 * metadata JSON, task states and summaries, groups, sites, unprotected objects, file metadata,
 * protected objects with their versions and parents, and task descriptors. Most overloads are
 * named `Map` and are chosen by argument type, and several call each other. For example,
 * protected-object mapping goes through the last-version and name/GUID overloads. Missing required
 * fields throw `ArgumentException` or `InvalidOperationException`, while many optional numeric
 * fields fall back to 0 or default. The logger is used only when site metadata parsing needs its
 * fallback.
 */
using System.Diagnostics.CodeAnalysis;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;
using GuidAndNameDTO = JalveBex.Core.Cloud.Models.GuidAndNameDTO;
using TaskState = JalveBex.Core.Tasks.TaskState;
using ErrorCodeCount = JalveBex.Core.Tasks.ErrorCodeCount;

namespace JalveBex.Core.Office365.Mappers;

public class CloudMapper
{
    public CloudMapper(ILogger logger)
    {
        Logger = logger;
    }

    private ILogger Logger { get; }

    public SiteMetadata? Map(MetadataDTO metadataDto)
    {
        if (metadataDto is null)
        {
            return null;
        }
            
        // A null DTO returns null, but a DTO whose `Metadata` is null throws.
        ArgumentNullException.ThrowIfNull(metadataDto.Metadata);

        try
        {
            return JsonConvert.DeserializeObject<SiteMetadata>(metadataDto.Metadata);
        }
        catch (JsonException exception)
        {
            // The fallback handles metadata stored as an escaped JSON string rather than an
            // object. For example, the text `"{\"Title\":\"x\"}"` loses its outer quotes to become
            // `{\"Title\":\"x\"}`, and unescaping the quotes then gives `{"Title":"x"}`. The
            // remaining replacements remove any leftover backslashes and unquote nested objects.
            // If this second parse also fails, its `JsonException` propagates.
            Logger.Debug(exception, "incorrect site metadata format ");
            return JsonConvert.DeserializeObject<SiteMetadata>(metadataDto.Metadata
                .Remove(metadataDto.Metadata.Length - 1, 1)
                .Remove(0, 1)
                .Replace("\\\"", "\"")
                .Replace("\\", "")
                .Replace("\"{\"", "{\"")
                .Replace("}\"", "}"));
        }
    }

    /// <summary>
    /// A VerificationSummary gives the verification counts and the total; any other summary must be
    /// a TaskSummary instance or the cast throws InvalidCastException.
    /// </summary>
    public TaskStateDTO Map(TaskState taskState)
    {
        // Both branches map error codes through the private `ErrorCodeCount` overload. The
        // verification branch leaves `Account`, `Size`, directory counts and the other transfer
        // fields unset.
        if (taskState.TaskSummary is VerificationSummary verificationSummary)
        {
            return new TaskStateDTO
            {
                ErrorCodes = taskState.ErrorCodes.Select(Map).ToList(),
                Stage = taskState.Stage,
                Summary = new TaskStateSummaryDTO
                {
                    AdditionalData = new Dictionary<string, object?>(),
                    Correct = verificationSummary.Correct,
                    Corrupted = verificationSummary.Corrupted,
                    Failed = verificationSummary.Failed,
                    Fixed = verificationSummary.Fixed,
                    TotalObjects = verificationSummary.TotalObjects
                },
                Type = taskState.StateType
            };
        }

        // `TotalSuccessfulObjects` in the result is filled from `DeltaSuccessfulObjects`, while
        // `TotalObjects` comes from the summary's own total.
        TaskSummary taskSummary = (TaskSummary) taskState.TaskSummary;
        
        // Correct, Corrupted, Failed and Fixed are sent as null for a TaskSummary.
        return new TaskStateDTO
        {
            ErrorCodes = taskState.ErrorCodes.Select(Map).ToList(),
            Stage = taskState.Stage,
            Summary = new TaskStateSummaryDTO
            {
                Account = taskSummary.UserEmailAccount,
                Action = taskSummary.Action,
                AdditionalData = new Dictionary<string, object?>(),
                BackupTransferTime = taskSummary.BackupTransferTime,
                Correct = null,
                Corrupted = null,
                Failed = null,
                Fixed = null,
                Partial = taskSummary.Partial,
                Size = taskSummary.Size,
                TotalDirectories = taskSummary.TotalDirectories,
                TotalFailedObjects = taskSummary.TotalFailedObjects,
                TotalObjects = taskSummary.TotalObjects,
                TotalProcessedDirectories = taskSummary.TotalProcessedDirectories,
                TotalSkippedObjects = taskSummary.TotalSkippedObjects,
                TotalSuccessfulObjects = taskSummary.DeltaSuccessfulObjects
            },
            Type = taskState.StateType
        };
    }

    /// <summary>
    /// The error code enum is sent as its underlying integer value.
    /// </summary>
    private TaskStateErrorCodeDTO Map(ErrorCodeCount errorCode)
    {
        return new TaskStateErrorCodeDTO
        {
            Code = (int)errorCode.Code,
            Count = errorCode.Count
        };
    }

    /// <summary>
    /// `GroupGuid` becomes the external source id, and member data is passed through unchanged.
    /// </summary>
    public GroupDTO Map(Office365GroupRequest request)
    {
        return new GroupDTO
        {
            DisplayName = request.DisplayName,
            ExternalSourceId = request.GroupGuid,
            Email = request.Email,
            TeamsGroup = request.TeamsGroup,
            Members = request.Members
        };
    }

    /// <summary>
    /// Field names change on the way across: `SiteId` becomes `ExternalSourceId`, `TeamSite`
    /// becomes `TeamsGroup`, and `ParentSiteId` becomes `ParentExternalSourceId`.
    /// </summary>
    public SiteDTO Map(SharePointSiteRequest request)
    {
        return new SiteDTO
        {
            DisplayName = request.DisplayName, 
            ExternalSourceId = request.SiteId, 
            GroupExternalSourceId = request.GroupExternalSourceId,
            TeamsGroup = request.TeamSite,
            ParentExternalSourceId = request.ParentSiteId
        };
    }

    public Selridor.DTO.Response.AsyncJobGuidResponse Map(Cloud.Models.AsyncJobGuidResponse response)
    {
        ArgumentNullException.ThrowIfNull(response.AsyncJobGuid);
            
        return new Selridor.DTO.Response.AsyncJobGuidResponse
        {
            AsyncJobGuid = response.AsyncJobGuid
        };
    }


    /// <summary>
    /// Only this direction requires an external source id; the reverse overload below copies the
    /// fields without any checks.
    /// </summary>
    public UnprotectedObjectRequest Map(Cloud.Models.UnprotectedObject unprotectedObject)
    {
        ArgumentNullException.ThrowIfNull(unprotectedObject.ExternalSourceId);
            
        return new UnprotectedObjectRequest
        {
            ExternalSourceId = unprotectedObject.ExternalSourceId,
            Metadata = unprotectedObject.Metadata,
            Type = unprotectedObject.Type
        };
    }

    public Cloud.Models.UnprotectedObject Map(UnprotectedObjectRequest request)
    {
        return new Cloud.Models.UnprotectedObject
        {
            ExternalSourceId = request.ExternalSourceId,
            Type = request.Type,
            Metadata = request.Metadata
        };
    }

    /// <summary>
    /// A null DTO gives null, and missing counts become 0.
    /// </summary>
    public ProtectedObjectCountDetails? Map(ProtectedObjectCountsDTO protectedObjectCountsDto)
    {
        if (protectedObjectCountsDto is null)
        {
            return null;
        }

        return new ProtectedObjectCountDetails
        {
            AdditionalData = protectedObjectCountsDto.AdditionalData,
            DirsCount = protectedObjectCountsDto.DirsCount ?? 0,
            FilesCount = protectedObjectCountsDto.FilesCount ?? 0
        };
    }

    /// <summary>
    /// `Metadata` is serialized to a JSON string only when present. `TransferGuid` is newly
    /// generated on every call, so mapping the same request twice gives two different transfer
    /// GUIDs. Note the field swap: the request's `Type` fills `ObjectType`, and its `SubType` fills
    /// `Type`.
    /// </summary>
    public Cloud.Models.FileMetadataRequest Map(Selridor.DTO.Request.FileMetadataRequest request)
    {
        return new Cloud.Models.FileMetadataRequest
        {
            AdditionalData = new Dictionary<string, object?>(),
            ExternalSourceId = request.ExternalSourceId,
            LastWriteDate = request.LastWriteDate,
            Metadata = request.Metadata is not null ? JsonConvert.SerializeObject(request.Metadata) : null,
            Name = request.Name,
            ObjectType = request.Type,
            ParentGuid = request.ParentGuid,
            QuickXorHash = request.QuickXorHash,
            Size = request.Size,
            TransferGuid = Guid.NewGuid().ToString(),
            Type = request.SubType
        };
    }

    public ProtectedObjectDetails Map(ProtectedObjectDTO protectedObjectDto)
    {
        // Name, GUID, a mappable last version and a parent GUID are all required. A missing
        // external source id becomes an empty string, and missing `Deleted` or `Type` take their
        // default values.
        ArgumentNullException.ThrowIfNull(protectedObjectDto.Name);
        ArgumentNullException.ThrowIfNull(protectedObjectDto.Guid);

        var lastVersion = Map(protectedObjectDto.LastVersion);
        ArgumentNullException.ThrowIfNull(lastVersion, nameof(lastVersion));


        return new ProtectedObjectDetails
        {
            Name = protectedObjectDto.Name,
            ExternalSourceId = protectedObjectDto.ExternalSourceId ?? string.Empty,
            NewExternalSourceId = protectedObjectDto.NewExternalSourceId,
            Guid = protectedObjectDto.Guid,
            Deleted = protectedObjectDto.Deleted ?? default,
            ParentGuid = protectedObjectDto.Parent?.Guid ?? throw new InvalidOperationException("Missing parent guid"),
            LastVersion = lastVersion,
            Type = protectedObjectDto.Type ?? default
        };
    }

    public ProtectedObjectDetailsWithVersions? Map(ProtectedObjectForDataVerificationTaskDTO protectedObjectDto)
    {
        if (protectedObjectDto == null)
        {
            return null;
        }

        // A null DTO returns null, but once present it needs non-empty ids and a non-null
        // `Versions` collection. An empty collection yields an empty list.
        ArgumentException.ThrowIfNullOrEmpty(protectedObjectDto.ExternalSourceId);
        ArgumentException.ThrowIfNullOrEmpty(protectedObjectDto.Guid);

        if (protectedObjectDto.Versions == null)
        {
            throw new InvalidOperationException("Missing versions");
        }

        return new ProtectedObjectDetailsWithVersions
        {
            Deleted = protectedObjectDto.Deleted ?? false,
            DisplayName = protectedObjectDto.DisplayName,
            ExternalSourceId = protectedObjectDto.ExternalSourceId,
            Guid = protectedObjectDto.Guid,
            LastVersionGuid = protectedObjectDto.LastVersionGuid,
            Name = protectedObjectDto.Name,
            NewExternalSourceId = protectedObjectDto.NewExternalSourceId,
            Parent = Map(protectedObjectDto.Parent),
            Type = protectedObjectDto.Type ?? default,
            Versions = protectedObjectDto.Versions.Select(dto =>
            {
                // Each version goes through the `ProtectedObjectVersionDTO` overload, which
                // returns null only for a null element. Such an element aborts the whole mapping.
                var map = Map(dto);

                if (map == null)
                {
                    throw new InvalidOperationException("Can't create map");
                }

                return map;
            }).ToList()
        };
    }

    public ProtectedObjectVersionDetails? Map(LastVersionDTO lastVersionDto)
    {
        if (lastVersionDto is null)
        {
            return null;
        }

        // Unlike the `ProtectedObjectVersionDTO` overload, a missing creation date is an error
        // here. After this check, the `?? 0` below can never apply. File size and last write date
        // still default to 0, and `CloudVersion` is carried over.
        _ = lastVersionDto.CreationDate ?? throw new InvalidOperationException("Missing CreationDate");
        ArgumentException.ThrowIfNullOrEmpty(lastVersionDto.Guid);


        return new ProtectedObjectVersionDetails
        {
            CreationDate = lastVersionDto.CreationDate ?? 0,
            DisplayName = lastVersionDto.DisplayName,
            FileSize = lastVersionDto.FileSize ?? 0,
            Guid = lastVersionDto.Guid,
            LastWriteDate = lastVersionDto.LastWriteDate ?? 0,
            QuickXorHash = lastVersionDto.QuickXorHash,
            Metadata = new Metadata
            {
                Value = lastVersionDto.Metadata,
            },
            CloudVersion = lastVersionDto.CloudVersion
        };
    }

    public NameAndGuidListRecord? Map(GuidAndNameDTO? guidAndNameDto)
    {
        if (guidAndNameDto is null)
        {
            return null;
        }

        // Both fields must be non-empty once the DTO itself is present.
        ArgumentException.ThrowIfNullOrEmpty(guidAndNameDto.Guid);
        ArgumentException.ThrowIfNullOrEmpty(guidAndNameDto.Name);


        return new NameAndGuidListRecord
        {
            Guid = guidAndNameDto.Guid,
            Name = guidAndNameDto.Name
        };
    }

    public ProtectedObjectVersionDetails? Map(ProtectedObjectVersionDTO protectedObjectVersionDto)
    {
        if (protectedObjectVersionDto is null)
        {
            return null;
        }

        // Only the GUID is required here. A missing creation or deletion date becomes 0, and the
        // verification status is carried over, which the last-version overload does not do.
        ArgumentException.ThrowIfNullOrEmpty(protectedObjectVersionDto.Guid);


        return new ProtectedObjectVersionDetails
        {
            CreationDate = protectedObjectVersionDto.CreationDate ?? 0,
            DeletionDate = protectedObjectVersionDto.DeletionDate ?? 0,
            DisplayName = protectedObjectVersionDto.DisplayName,
            FileSize = protectedObjectVersionDto.FileSize ?? 0,
            Guid = protectedObjectVersionDto.Guid,
            LastWriteDate = protectedObjectVersionDto.LastWriteDate ?? 0,
            Metadata = new Metadata
            {
                Value = protectedObjectVersionDto.Metadata
            },
            QuickXorHash = protectedObjectVersionDto.QuickXorHash,
            VerificationStatus = protectedObjectVersionDto.VerificationStatus,
        };
    }

    public ProtectedObjectDetailsWithDirectory Map([NotNull] ProtectedObjectWithDirectoryDTO protectedObjectWithDirectoryDto)
    {
        // Unlike the `ProtectedObjectDTO` overload, a missing external source id stays null here
        // instead of becoming empty. The directory value fills both `Directory` and `Path`.
        ArgumentNullException.ThrowIfNull(protectedObjectWithDirectoryDto);
        ArgumentNullException.ThrowIfNull(protectedObjectWithDirectoryDto.Name);
        ArgumentNullException.ThrowIfNull(protectedObjectWithDirectoryDto.Guid);
        ArgumentNullException.ThrowIfNull(protectedObjectWithDirectoryDto.Parent);
        ArgumentNullException.ThrowIfNull(protectedObjectWithDirectoryDto.Parent.Guid);


        var lastVersion = Map(protectedObjectWithDirectoryDto.LastVersion) ?? throw new InvalidOperationException("Can't create map");

        return new ProtectedObjectDetailsWithDirectory
        {
            ExternalSourceId = protectedObjectWithDirectoryDto.ExternalSourceId ?? null,
            NewExternalSourceId = protectedObjectWithDirectoryDto.NewExternalSourceId,
            Deleted = protectedObjectWithDirectoryDto.Deleted ?? default,
            Name = protectedObjectWithDirectoryDto.Name,
            Guid = protectedObjectWithDirectoryDto.Guid,
            Type = protectedObjectWithDirectoryDto.Type ?? default,
            LastVersion = lastVersion,
            ParentGuid = protectedObjectWithDirectoryDto.Parent.Guid,
            Directory = protectedObjectWithDirectoryDto.Directory,
            Path = protectedObjectWithDirectoryDto.Directory
        };
    }

    /// <summary>
    /// A null or unlisted type falls back to the generic CloudTask.
    /// </summary>
    public ICloudTask? Map(TaskDTO taskDto, Configuration config)
    {
        // For example, `TaskType.USER` produces a `UserCloudTask`. Every arm constructs a task
        // from the same DTO and configuration.
        return taskDto.Type switch
        {
            TaskType.SITE => new SharePointCloudTask(taskDto, config),
            TaskType.USER => new UserCloudTask(taskDto, config),
            TaskType.TEAMS => new TeamsCloudTask(taskDto, config),
            TaskType.IMPORT => new ImportCloudTask(taskDto, config),
            TaskType.DATA_VERIFICATION => new DataVerificationCloudTask(taskDto, config),
            TaskType.GROUP => new GroupCloudTask(taskDto, config),
            TaskType.DOWNLOAD => new DownloadCloudTask(taskDto, config),
            null => new CloudTask(taskDto, config),
            _ => new CloudTask(taskDto, config)
        };
    }

    public delegate CloudMapper Factory(ILogger logger);

    /// <summary>
    /// A null DTO or a null list gives empty lists, so the resulting filter never holds null
    /// collections.
    /// </summary>
    public static IImportCloudTask.IUserFilter Map(ServiceConfigFilterUser? dto)
    {
        return new ImportCloudTask.UserFilterImpl
        {
            Country = dto?.Country ?? new List<string>(),
            OfficeLocation = dto?.OfficeLocation ?? new List<string>(),
            UsageLocation = dto?.UsageLocation ?? new List<string>()
        };
    }
}
