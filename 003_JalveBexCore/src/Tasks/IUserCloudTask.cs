using System;

namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// Source identifiers name the mailbox read from; the Destination values redirect the target
    /// only in Exchange migration, so check IsDestinationExternalEmailSpecified before using
    /// DestinationExternalEmail.
    /// </summary>
    public interface IUserCloudTask : ICloudTask, IDisposable
    {
        /** The email address identifying primary SMTP address of the user, could also represent upn if different from email */
        public string UserEmail { get; }

        /** Unique identification of user within Protection Service Provider - also known as User GUID within PSP */
        public string UserGuid { get; }

        /** The name of user within source system - e.g. display name within AAD */
        public string UserName { get; }

        /** Unique identification of user within Source System - e.g. ID of user within AAD */
        public string UserExternalSourceId { get; }

        /** represent rewrite user id for exchange migration only */
        public string DestinationExternalSourceId { get; }

        /** represent rewrite user email for exchange migration only */
        public string DestinationExternalEmail { get; }
        
        /// <summary> Determines if DestinationExternalEmail is present or not </summary>
        public bool IsDestinationExternalEmailSpecified { get; }
    }
}
