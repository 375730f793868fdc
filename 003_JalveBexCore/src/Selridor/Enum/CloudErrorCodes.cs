/*
 * Result codes in which 0 means success and every failure is negative, grouped by magnitude. Small
 * numbers cover general failures, hundreds cover settings, resources and permissions, the -1000s
 * cover login and devices, and the -3000s cover deployment tokens, trial and staging space.
 * Further blocks cover files, organizations, encryption, agents, tasks and temporary objects, with
 * -99999 as the catch-all.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum CloudErrorCodes
    {
        OK = 0,
        /// <summary>
        /// NoError is an alias of OK, so both names share 0, and ToString on that value may return
        /// either name.
        /// </summary>
        NoError = OK,
        Unauthorized = -1,
        UnexpectedError = -2,
        DatabaseError = -6,
        InvalidRequest = -7,
        ServerIsNotReadyContactYourAdministrator = -10,
        UnexpectedErrorInTSMHasOccured = -11,
        UnexpectedErrorWithEncryptionHasOccured = -17,
        TSMSettingsHasNotBeenSet = -203,
        CannotFindRequestedResource = -304,
        YouAreNotAllowedToUseThisMethodContactYourAdministrator = -405,
        YouAreNotAllowedToAccessRequestedResource = -406,
        MigrationToThisDeviceIsNotAllowed = -407,
        IncorrectLoginOrPassword = -1001,
        DeviceRegisteredForOtherUser = -1002,
        YourPasswordHaseenReset = -1003,
        DeviceHasBeenLocked = -1005,
        DeviceWithProvidedNameAlreadyExists = -1006,
        CannotFindRequestedDevice = -1009,
        DeviceHasBeenRemoved = -1010,
        InvalidDeploymentTokenProvided = -3003,
        DeploymentTokenAlreadyConfirmed = -3004,
        DeploymentTokenExpired = -3005,
        TrialExpired = -3006,
        STAGING_SPACE_INSUFFICIENT = -3012,
        FileNotFound = -11001,
        OrganizationIsCurrentlyNotActive = -13002,
        IncorrectEncryptionPasswordHasBeenProvided = -15001,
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
        /// Declared among the -17000 task codes but numbered in the -16000 agent block; the values,
        /// not the positions, decide the grouping.
        /// </summary>
        IncompatibleAgentVersion = -16010,
        PoTempNotUnique = -18001,
        Other = -99999
    }
}
