/*
 * Lists result codes as explicitly numbered enum members: OK is 0 and every other code is
 * negative, grouped in bands by magnitude, such as the -1000s for user and device, -3000s for
 * invitations, -15000s for encryption, -16000s for agents and clouds and -17000s for tasks.
 * Because each value is set explicitly, members can be moved or added without renumbering others,
 * but a new code must not reuse an existing number.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum SelridorErrorCodes
    {
        /// <summary>
        /// OK is the only member that is zero or positive, so a check for a value below zero
        /// separates every listed error from success.
        /// </summary>
        OK = 0,

        /*
        *  ERROR CODES THAT CLIENT SHOULD BE READY TO HANDLE
        */
        Unauthorized = -1,
        UnexpectedErrorHasOccurred = -2,
        DatabaseError = -6,
        InvalidRequest = -7,
        ServerIsNotReadyContactYourAdministrator = -10,
        UnexpectedErrorInTSMHasOccured = -11,
        UnexpectedErrorWithEncryptionHasOccured = -17,
        /*
       *  HTTP related error codes
       */
        TSMSettingsHasNotBeenSet = -203,
        CannotFindRequestedResource = -304,
        YouAreNotAllowedToUseThisMethodContactYourAdministrator = -405,
        YouAreNotAllowedToAccessRequestedResource = -406,
        MigrationToThisDeviceIsNotAllowed = -407,
        /*
        *  USER AND DEVICE ERROR CODES
        */
        IncorrectLoginOrPassword = -1001,
        DeviceRegisteredForOtherUser = -1002,
        YourPasswordHaseenReset = -1003,
        DeviceHasBeenLocked = -1005,
        DeviceWithProvidedNameAlreadyExists = -1006,
        CannotFindRequestedDevice = -1009,
        DeviceHasBeenRemoved = -1010,
        /*
        *  INVITATION ERROR CODES 
        */
        InvalidDeploymentTokenProvided = -3003,
        DeploymentTokenAlreadyConfirmed = -3004,
        DeploymentTokenExpired = -3005,
        TrialExpired = -3006,
        /*
        *  BACKUP AND RESTORE
        */

        FileNotFound = -11001,

        /*
        *  ORGANIZATION & LICENSE
        */
        OrganizationIsCurrentlyNotActive = -13002,
        /*
        *  ENCRYPTION
        */
        IncorrectEncryptionPasswordHasBeenProvided = -15001,

        /*
        *  INCONSISTENT ENCRYPTION SETTINGS
        */
        ApplicationDidntInitializeEncryptionProcessProperly = -15002,
        EncryptionPasswordHasNotBeenSent = -15003,
        YouCannotChangeEncryptionParameterWhileYouHaveBackedUpFilesForThisDevice = -15004,

        EncryptionIsNotAllowedByPolicy = -15005,
        ShareFromEncryptedDeviceIsNotAllowed = -15006,
        YouCannotChangeEncryptionParameterWhileYouAreSharingFilesFromThisDevice = -15007,

        Agent_Is_Not_Active = -16001,
        Agent_Already_Exists = -16002,
        UserIsNotAssignedToAllOfGivenClouds = -16003,
        UserIsAlreadyAssignedToCloud = -16005,

        TaskIsNotAssignedToAgent = -17001,
        TaskStateUpdateNotAllowed = -17002,
        TaskStateUpdateValueNotAllowed = -17003,
        ItIsNotAllowedToUpdateTaskStateMessage = -17004,
        TaskIsNotRunning = -17005,

        /// <summary>
        /// IncompatibleAgentVersion sits after the task codes in source, but its value -16010 falls
        /// in the agent band that begins at -16001.
        /// </summary>
        IncompatibleAgentVersion = -16010,


        /// <summary>
        /// Other, at -99999, is the lowest value in the enum.
        /// </summary>
        Other = -99999
    }
}
