/*
 * Holds counts of updated and removed services and a success flag.
 */
namespace JalveBex.Core.Selridor.DTO.Request
{
    public class ServiceUpdateStatus
    {
        public int ServicesRemoved { get; set; }
        public int ServicesUpdated { get; set; }
        public bool SuccesfullUpdate { get; set; }
        /// <summary>
        /// When both counts are zero or below, the method returns the no-change text. Otherwise 2
        /// updated and 1 removed gives "Updated Service: 2 Removed Service 1", and 3 removed with
        /// none updated gives "Removed Service 3".
        /// </summary>
        public string GetTaskStatusMessage()
        {
            string message = "";

            if (ServicesUpdated <= 0 && ServicesRemoved <= 0)
            {
                message = "Agent update without changes.";
                return message;
            }

            if (ServicesUpdated > 0)
                message = $"Updated Service: {ServicesUpdated} ";

            if (ServicesRemoved > 0)
                message += $"Removed Service {ServicesRemoved}";

            return message;
        }
    }
}
