/*
 * Wraps task details whose settings must be data-verification settings, rejecting any other
 * settings type at construction and exposing three of their string fields as null-propagating
 * pass-throughs.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.TaskDetails;
using System;

namespace JalveBex.Core.Office365.DTO
{
    internal class DataVerificationTaskDetails : Office365TaskDetails<DataVerificationTaskSettingsDTO>, IDataVerificationTaskDetails
    {
        public DataVerificationTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration)
      : base(taskDetails, configuration)
        {
            // The base constructor runs first, so this check follows base initialisation; a null
            // Settings also fails the is test and throws.
            if (!(taskDetails.Settings is DataVerificationTaskSettingsDTO))
                throw new ArgumentException("Value is not DataVerificationTaskSettingsDTO", nameof(taskDetails.Settings));
        }
        public string ProtectedEntityType => Settings?.ProtectedEntityType;
        public string ProtectedEntityGuid => Settings?.ProtectedEntityGuid;
        public string FeatureContainerGuid => Settings?.FeatureContainerGuid;
    }
}
