/*
 * Turns a task DTO into download-task details. At construction it checks for download settings, a
 * protected entity guid, a staging path and storage configs, and throws on the first one that is
 * missing. The restore options are not copied but read from the DTO on each access.
 */
using JalveBex.Core.DTO.Download;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Services.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Selridor.TaskDetails
{ 
    public class DownloadTaskDetails : TaskDetails, IDownloadTaskDetails
    {
        public Dictionary<AdditionalProperties, object> AdditionalProperties => _taskDetails.AdditionalProperties;
        public string StagePath { get; }
        public List<string> StorageConfigs { get; }
        public List<string> IncludeInRestore => _taskDetails.Options.IncludeInRestore;
        /// <summary>
        /// Reads 0 when the task options hold no point in time. Options itself must be non-null
        /// whenever this or IncludeInRestore is read.
        /// </summary>
        public long PointInTime => _taskDetails.Options.PointInTime ?? 0;
        public ProtectedEntityTypeEnum ProtectedEntityType { get; }
        public string ProtectedEntityGuid { get; }

        private readonly TaskDetailsDTO _taskDetails;
        
        public DownloadTaskDetails(TaskDetailsDTO taskDetails) : base(taskDetails)
        {
            _taskDetails = taskDetails;

            ProtectedEntityType = taskDetails.Settings.ProtectedEntityType;

            // Settings must be a DownloadTaskSettingsDTO, or InvalidCastException names the actual
            // type. A null Settings fails earlier, when its entity type is read.
            if (taskDetails.Settings is not DownloadTaskSettingsDTO settings)
            {
                throw new InvalidCastException($"settings is not '{nameof(DownloadTaskSettingsDTO)}' but '{taskDetails.Settings.GetType().Name}'");
            }

            // TALLATIXUSER, for instance, takes settings.User.Guid, so the matching member must be
            // non-null. A null guid throws InvalidOperationException, and an unlisted type throws
            // NotImplementedException.
            ProtectedEntityGuid =
                (ProtectedEntityType switch
                {
                    ProtectedEntityTypeEnum.TALLATIXUSER => settings.User.Guid,
                    ProtectedEntityTypeEnum.SITE => settings.Site.Guid,
                    ProtectedEntityTypeEnum.TEAMS => settings.Teams.Guid,
                    ProtectedEntityTypeEnum.GROUP => settings.Group.Guid,
                    _ => throw new NotImplementedException($"Type: {ProtectedEntityType} is not implemented")
                })
                ??
                throw new InvalidOperationException(
                    $"{nameof(ProtectedEntityGuid)} is not set for {nameof(ProtectedEntityType)} = '{ProtectedEntityType}'");

            // SingleOrDefault on an absent key gives a pair with a null Value. That case, a null
            // dictionary, or a value failing the as cast all end in ArgumentNullException.
            StagePath = (AdditionalProperties?.SingleOrDefault(w => w.Key == Enum.AdditionalProperties.STAGING_PATH).Value as string) ?? throw new ArgumentNullException(Enum.AdditionalProperties.STAGING_PATH.ToString(), "Parameter is not set for task");
            StorageConfigs = (AdditionalProperties?.SingleOrDefault(w => w.Key == Enum.AdditionalProperties.STORAGE_CONFIGS).Value as List<string>) ?? throw new ArgumentNullException(Enum.AdditionalProperties.STORAGE_CONFIGS.ToString(), "Parameter is not set for task");
        }
    }
}
