/*
 * Turns a task DTO into delete-task details and checks at construction that everything it needs is
 * present: retention settings, a protected entity guid, a staging path and storage configs. Each
 * missing piece throws at once, so a constructed instance has all of them.
 */
using JalveBex.Core.DTO.Retention;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Services.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Selridor.TaskDetails
{ 
    public class DeleteTaskDetails : TaskDetails, IDeleteTaskDetails
    {
        public Dictionary<AdditionalProperties, object> AdditionalProperties => _taskDetails.AdditionalProperties;
        public string StagePath { get; }
        public List<string> StorageConfigs { get; }

        private readonly TaskDetailsDTO _taskDetails;
        
        public DeleteTaskDetails(TaskDetailsDTO taskDetails) : base(taskDetails)
        {
            _taskDetails = taskDetails;

            ProtectedEntityType = taskDetails.Settings.ProtectedEntityType;

            // Settings must be a RetentionTaskSettingsDTO, and any other runtime type throws
            // InvalidCastException naming that type. Settings must also be non-null, because its
            // entity type is read first.
            if (taskDetails.Settings is not RetentionTaskSettingsDTO settings)
            {
                throw new InvalidCastException($"settings is not '{nameof(RetentionTaskSettingsDTO)}' but '{taskDetails.Settings.GetType().Name}'");
            }

            // For example, SITE takes settings.Site.Guid, so the matching member must be non-null.
            // A null guid throws InvalidOperationException, and an unlisted entity type throws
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

            // A missing key yields the default pair with a null Value. A value of another type
            // fails the as cast, so either case, or a null dictionary, throws
            // ArgumentNullException. StorageConfigs needs an actual List<string>.
            StagePath = (AdditionalProperties?.SingleOrDefault(w => w.Key == Enum.AdditionalProperties.STAGING_PATH).Value as string) ?? throw new ArgumentNullException(Enum.AdditionalProperties.STAGING_PATH.ToString(), "Parameter is not set for task");
            StorageConfigs = (AdditionalProperties?.SingleOrDefault(w => w.Key == Enum.AdditionalProperties.STORAGE_CONFIGS).Value as List<string>) ?? throw new ArgumentNullException(Enum.AdditionalProperties.STORAGE_CONFIGS.ToString(), "Parameter is not set for task");
        }

        public ProtectedEntityTypeEnum ProtectedEntityType { get; }
        public string ProtectedEntityGuid { get; }
    }
}
