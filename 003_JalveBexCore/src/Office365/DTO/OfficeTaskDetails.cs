/*
 * Wraps an agent task whose settings must be user-task settings. The constructor checks this once
 * and derives the Microsoft Graph configuration from them. Most other members forward to the
 * wrapped task on each read, so they show its current values rather than a copy taken at
 * construction.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using System;
using System.Threading;

namespace JalveBex.Core.Office365.DTO
{
    public class OfficeTaskDetails
    {
        private readonly TaskDetailsForAgent TaskDetailsForAgent;

        public OfficeTaskDetails(TaskDetailsForAgent taskDetailsForAgent, Configuration configuration)
        {
            if (taskDetailsForAgent == null)
            {
                // A null task is reported as ArgumentException, not ArgumentNullException, so
                // callers catching the latter will miss it.
                throw new ArgumentException($"{nameof(taskDetailsForAgent)} cannot be null");
            }

            // The 'as' cast yields null both for missing settings and for settings of another
            // type, so the single check below rejects both cases.
            UserSettings = taskDetailsForAgent.Settings as UserTaskSettingsDTO;

            if (UserSettings == null)
            {
                throw new ArgumentException($"{nameof(taskDetailsForAgent)}.Setting cannot be null and must be {nameof(UserTaskSettingsDTO)} type");
            }

            Config = MSGraphConfig.ToMSGraphConfig(UserSettings.ServiceConfig, configuration, taskDetailsForAgent.Guid, taskDetailsForAgent.FeatureId);

            TaskDetailsForAgent = taskDetailsForAgent;
        }

        public CancellationTokenSource CancellationSource => TaskDetailsForAgent.CancellationSource;

        public MSGraphConfig Config { get; }

        public string Guid => TaskDetailsForAgent.Guid;

        public TaskOptionsDTO Options => TaskDetailsForAgent.Options;

        public TaskSettingsDTO Settings => TaskDetailsForAgent.Settings;

        public TaskState State => TaskDetailsForAgent.State;

        public TaskType TaskType => TaskDetailsForAgent.TaskType;

        public UserTaskSettingsDTO UserSettings { get; }
        /// <summary>
        /// Comes from the settings' service feature, not from the task's FeatureId that the config
        /// conversion above receives; reading it throws NullReferenceException if ServiceFeature is
        /// null.
        /// </summary>
        public string FeatureId => UserSettings.ServiceFeature.Guid;
    }
}
