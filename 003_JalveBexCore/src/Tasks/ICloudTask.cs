using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Services.Api;
using System;
using System.Collections.Generic;
using System.Threading;
using TaskType = JalveBex.Core.Cloud.Models.TaskType;
using TaskStateType = JalveBex.Core.Cloud.Models.TaskStateType;

namespace JalveBex.Core.Tasks
{
    /**
     * Base interface for functional tasks.
     */
    public interface ICloudTask : IDisposable
    {
        /**
         * The unique identification of task. It is a pseudo GUUID. (Just incremental number as string)
         */
        string Guid { get; }

        /**
         * A task is always associated with a feature container. This is the guid of the container.
         */
        string FeatureContainerGuid { get; }

        /**
         * The cancellation source. When cancellation of task is requested, this property is used to handle
         * cancellation.
         */
        CancellationTokenSource CancellationSource { get; }

        /** The agent configuration. */
        Configuration JalveBexConfiguration { get; }

        /** The cloud services configuration. */
        IServiceProviderConfiguration CloudSpConfiguration { get; }

        /** The path of staging folder. */
        string StagePath { get; }

        /** The type of the task */
        TaskType Type { get; }

        /** The business-aspect of a container */
        public string FeatureName { get; }

        /** Feature ID holds source system ID - e.g. ID of SharePoint site / user ID in Exchange. This is used
         * in order to cross-reference tasks and archived data as a backup workflow doesn't have means
         * of understanding of features associated with containers.
         */
        public string FeatureId { get; set; }

        /** The state of the task and steps performed */
        public TaskState State { get; }

        /** Task options */
        public TaskOptions Options { get; }

        /**
         * Sets state of the task.
         */
        public void SetTaskState(TaskStateType type);

        /// <summary> The configuration of MS Graph API.</summary>
        public MSGraphConfig GraphConfig { get; }

        /// <summary>
        /// Free-form string settings, separate from the typed AdditionalProperties below.
        /// </summary>
        public IDictionary<string, string> OptionalProperties { get; }

        /** The organization guid. */
        string OrganizationGuid {get;}
        
        /** Additional properties **/
        public Dictionary<AdditionalProperties, dynamic> AdditionalProperties { get; }

        /// <summary>
        /// Items seen changed in this run, by id: false until they are protected again.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, bool> ProtectionProgressData { get; }
    }
}
