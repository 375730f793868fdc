/*
 * Copies the fields a SharePoint job needs from an agent task into read-only properties at
 * construction and derives the Graph configuration from the task settings. The site-related values
 * are read on each access from those settings, cast to SharePoint settings. Tenant is the only
 * settable property and is left for callers to fill in.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using System;
using System.Collections.Generic;
using System.Threading;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public sealed class SharePointTaskDetails
    {
        public SharePointTaskDetails(TaskDetailsForAgent taskDetailsForAgent, Configuration configuration)
        {
            if (taskDetailsForAgent == null)
            {
                // The message names the type through nameof, not the parameter.
                throw new ArgumentException($"{nameof(TaskDetailsForAgent)} cannot be null");
            }

            Guid = taskDetailsForAgent.Guid;
            // Reads Settings.ServiceConfig directly, so a task without settings fails here with
            // NullReferenceException rather than with the ArgumentException above.
            MsGraphConfig = MSGraphConfig.ToMSGraphConfig(taskDetailsForAgent.Settings.ServiceConfig, configuration, taskDetailsForAgent.Guid, taskDetailsForAgent.FeatureId);
            CancellationSource = taskDetailsForAgent.CancellationSource;
            State = taskDetailsForAgent.State;
            Settings = taskDetailsForAgent.Settings;
            AdditionalProperties = taskDetailsForAgent.AdditionalProperties;
            Options = taskDetailsForAgent.Options;

            // The 'as' cast gives null for any other settings type; FeatureId,
            // GroupExternalSourceId, SiteExternalSourceId and SiteGuid then throw
            // NullReferenceException when read.
            _sharePointTaskSettings = taskDetailsForAgent.Settings as SharePointTaskSettingsDTO;
        }
        public TaskOptionsDTO Options { get; }
        public string FeatureId => _sharePointTaskSettings.ServiceFeature.Guid;        
        public TenantDetails Tenant { get; set; }
        public string GroupExternalSourceId => _sharePointTaskSettings.Site.GroupExternalSourceId;
        public string SiteExternalSourceId => _sharePointTaskSettings.Site.ExternalSourceId.Replace("https://","");
        public string SiteGuid => _sharePointTaskSettings.Site.Guid;
        public string Guid { get; }
        public CancellationTokenSource CancellationSource { get; }
        public MSGraphConfig MsGraphConfig { get; }
        public TaskState State { get; }
        public TaskSettingsDTO Settings { get; }
        public Dictionary<AdditionalProperties, object> AdditionalProperties { get; }

        private readonly SharePointTaskSettingsDTO _sharePointTaskSettings;
    }
}
