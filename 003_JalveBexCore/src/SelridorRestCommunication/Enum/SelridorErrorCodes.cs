/*
 * Maps numeric result codes to names; OK is zero, every failure is negative, and the codes are
 * grouped into ranges by area.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{

	public enum SelridorErrorCodes
	{
		/// <summary>
		/// Every value is explicit, so reordering members or inserting new ones changes no existing
		/// number. An integer not listed here still casts to this type, but it matches no named
		/// member.
		/// </summary>
		OK = 0,

		// General server errors
		Unauthorized = -1,
		UnexpectedErrorHasOccurred = -2,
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

		// Authorization and devices related errors
		IncorrectLoginOrPassword = -1001,
		DeviceRegisteredForOtherUser = -1002,
		YourPasswordHaseenReset = -1003,
		DeviceHasBeenLocked = -1005,
		DeviceWithProvidedNameAlreadyExists = -1006,
		CannotFindRequestedDevice = -1009,
		DeviceHasBeenRemoved = -1010,

		// Device deployment process errors
		InvalidDeploymentTokenProvided = -3003,
		DeploymentTokenAlreadyConfirmed = -3004,
		DeploymentTokenExpired = -3005,

		// Subscription
		TrialExpired = -3006,

		// Files related errors
		FileNotFound = -11001,
		/// <summary>
		/// Lies in the -13000 range although it is listed under the files heading; the comment
		/// headings do not bound the values.
		/// </summary>
		OrganizationIsCurrentlyNotActive = -13002,

		//Encryption
		IncorrectEncryptionPasswordHasBeenProvided = -15001,
		ApplicationDidntInitializeEncryptionProcessProperly = -15002,
		EncryptionPasswordHasNotBeenSent = -15003,
		YouCannotChangeEncryptionParameterWhileYouHaveBackedUpFilesForThisDevice = -15004,
		EncryptionIsNotAllowedByPolicy = -15005,
		ShareFromEncryptedDeviceIsNotAllowed = -15006,
		YouCannotChangeEncryptionParameterWhileYouAreSharingFilesFromThisDevice = -15007,

		// Agent
		Agent_Is_Not_Active = -16001,
		Agent_Already_Exists = -16002,
		UserIsNotAssignedToAllOfGivenClouds = -16003,
		UserIsAlreadyAssignedToCloud = -16005,

		/// <summary>
		/// Task codes use the -17000 range, while IncompatibleAgentVersion below belongs to the
		/// -16000 agent range despite where it is declared.
		/// </summary>
		TaskIsNotAssignedToAgent = -17001,
		TaskStateUpdateNotAllowed = -17002,
		TaskStateUpdateValueNotAllowed = -17003,
		ItIsNotAllowedToUpdateTaskStateMessage = -17004,
		TaskIsNotRunning = -17005,

		IncompatibleAgentVersion = -16010,

		// General error code
		Other = -99999
	}
}
