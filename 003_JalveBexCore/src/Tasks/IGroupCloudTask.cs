using System;

namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// Task scoped to one AAD group; GroupId and GroupGuid are different identifiers and should not
    /// be swapped.
    /// </summary>
    public interface IGroupCloudTask : ICloudTask, IDisposable
    {
        /** The unique identification of AAD Group. This is used when generating temporary source system ID - please,
         * check Migration.GenerateTemporarySourceSystemId for more details. */
        public string GroupId { get; }

        /** The GUID of AAD Group */
        public string GroupGuid { get; }

        /** The name of AAD Group */
        public string GroupName { get; }
    }
}
