/*
 * Counts of updated and removed services, turned into a task status message.
 */
namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ServiceUpdateStatus
    {
        /// <summary>
        /// Example: 2 updated and 1 removed give "Updated Service: 2 Removed Service 1", 0 and 3
        /// give "Removed Service 3", and zero or negative counts for both give the no-changes text.
        /// </summary>
        public string GetTaskStatusMessage()
        {
            var taskStatusMessage = "";
            if (ServicesUpdated <= 0 && ServicesRemoved <= 0)
            {
                taskStatusMessage = "Agent update without changes.";
                return taskStatusMessage;
            }
            if (ServicesUpdated > 0)
                taskStatusMessage = $"Updated Service: {ServicesUpdated} ";
            if (ServicesRemoved > 0)
                taskStatusMessage += $"Removed Service {ServicesRemoved}";

            return taskStatusMessage;
        }

        public int ServicesRemoved { get; set; }

        public int ServicesUpdated { get; set; }

        public bool SuccesfullUpdate { get; set; }
    }
}
