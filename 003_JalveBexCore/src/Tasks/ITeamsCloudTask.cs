using System;

namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// Task for one Team; TeamId comes from AAD, while TeamGuid and SiteGuid are the agent's own
    /// identifiers.
    /// </summary>
    public interface ITeamsCloudTask : ICloudTask, IDisposable
    {
        /** The unique identification of Team within AAD. This is used when generating temporary source system ID
         * - please, check Migration.GenerateTemporarySourceSystemId for more details. */
        public string TeamId { get; set; }

        /** The Team GUID as assigned by Talrono PUBLIC JalveBex */
        public string TeamGuid { get; }

        /** The Site / Group GUID representing the team */
        public string SiteGuid { get; }

        /** The name of the Team - also known as display name */
        public string TeamName { get; }
    }
}
