/*
 * Names the Selridor error codes. Values fall in ranges by name: general and server errors near
 * zero, device errors around -1000, deployment token errors in the -3000s, encryption errors in
 * the -15000s, agent and cloud assignment errors in the -16000s, and task state errors in the
 * -17000s.
 */
namespace JalveBex.Core.Selridor.Enum;
public enum SelridorErrorCodes
{
  /// <summary>
  /// OK is the only non-negative value, so any code below zero marks a failure. Casting an unlisted
  /// integer to this enum gives an unnamed value, not Other.
  /// </summary>
  OK = 0,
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
  /// Listed among the task codes, but its value sits in the agent range.
  /// </summary>
  IncompatibleAgentVersion = -16010,
  PoTempNotUnique = -18001,
  Other = -99999
}
