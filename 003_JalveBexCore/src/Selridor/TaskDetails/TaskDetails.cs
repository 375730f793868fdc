/*
 * Base for task details built from a task DTO. It copies the guid, type and state, keeps the
 * settings so the organization guid is read on demand, and owns a CancellationTokenSource that
 * Dispose releases.
 */
using JalveBex.Core.Selridor.DTO;
using System;
using System.Threading;

namespace JalveBex.Core.Selridor.TaskDetails
{
    public class TaskDetails : ITaskDetails
    {
        private readonly TaskSettingsDTO _taskSettingsDto;

        public string Guid { get; }
        public Enum.TaskType TaskType { get; }
        public TaskState State { get; private set; }
        public string OrganizationGuid => _taskSettingsDto.Organization.Guid;

        public virtual string FeatureName => null;
        public virtual string FeatureId => null;

        public CancellationTokenSource CancellationSource { get; }
        

        protected TaskDetails(TaskDetailsDTO taskDetails)
        {
            _taskSettingsDto = taskDetails.Settings;
            Guid = taskDetails.Guid;
            State = taskDetails.State;
            TaskType = taskDetails.TaskType;
            CancellationSource = new CancellationTokenSource();
        }

        public delegate ITaskDetails Factory(TaskDetailsDTO taskDetails);

        public void Dispose()
        {
            CancellationSource.Dispose();
        }

        /// <summary>
        /// Creates a TaskState when none came with the DTO, then sets its type. Otherwise it
        /// changes the same TaskState object the DTO holds.
        /// </summary>
        public void SetTaskState(Enum.TaskStateType type)
        {
            State ??= new TaskState();
            State.StateType = type;
        }
    }
}
