using JalveBex.Core.Cloud.Models;
using System;

namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// Task that checks stored data for one protected entity, chosen by its type and guid.
    /// </summary>
    public interface IDataVerificationCloudTask : ICloudTask, IDisposable
    {
        /** Type of the protected entity - @see JalveBex.Core.Cloud.Models.ProtectedEntityType */
        public ProtectedEntityType ProtectedEntityType { get; }

        /** GUUID of the protected entity */
        public string ProtectedEntityGuid { get; }
    }
}
