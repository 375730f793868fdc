/*
 * Task received by the agent and read through a custom JSON converter, which also holds run-time
 * state: a cancellation source, a progress updater, site status and extra properties. A new task
 * starts as RUNNING with an empty message. Start hands the cancellation source and the guid to the
 * updater, and Dispose releases both the source and the updater, so the task owns them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json.Converters;
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Updater;
using JalveBex.Core.Infrastructure.JsonConverters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonConverter(typeof(TaskDetailsForAgentConverter))]
    public class TaskDetailsForAgent : IDisposable
    {
        public TaskDetailsForAgent()
        {
            State = new TaskState
            {
                Message = "",
                StateType = TaskStateType.RUNNING
            };

            CancellationSource = new CancellationTokenSource();
            NewOptionalProperties = new Dictionary<string, string>();
        }

        public CancellationTokenSource CancellationSource { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        public Dictionary<string, string> NewOptionalProperties { get; set; }

        [JsonProperty("settings")]
        public TaskSettingsDTO Settings { get; set; }

        [JsonProperty("state")]
        public TaskState State { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public TaskType TaskType { get; set; }

        [JsonProperty("taskOptions")]
        public TaskOptionsDTO Options { get; set; }

        public IProgressUpdater Updater { get; set; }

        /// <summary>
        /// Only user and SharePoint settings carry a feature; the guid comes from their
        /// ServiceFeature, and any other Settings type, or null, yields null.
        /// </summary>
        public string FeatureId
        {
            get
            {
                if (Settings is UserTaskSettingsDTO userTaskSettings)
                {
                    return userTaskSettings.ServiceFeature.Guid;
                }
                else if (Settings is SharePointTaskSettingsDTO sharepointSettings)
                {
                    return sharepointSettings.ServiceFeature.Guid;
                }

                return null;
            }
        }

        public SiteStatusResult SiteStatus { get; set; }

        [JsonProperty("additionalPropertiesMap")]
        public Dictionary<AdditionalProperties, object> AdditionalProperties { get; set; }

        public void Dispose()
        {
            // The null-conditional calls let Dispose run when either object was never set or was
            // cleared.
            CancellationSource?.Dispose();
            Updater?.Dispose();
        }

        /// <summary>
        /// Updater must be set first; the default period of 30000 ms means 30 seconds between
        /// refreshes.
        /// </summary>
        public void Start(int millisecondsRefreshPeriod = 30000)
        {
            Updater.Start(CancellationSource, Guid, millisecondsRefreshPeriod);
        }
    }
}
