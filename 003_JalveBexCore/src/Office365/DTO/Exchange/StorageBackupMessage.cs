/*
 * Bundles an email message with its change type and storage target, plus an optional Teams email,
 * as an IStorableObject.
 */
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StorageProviders;
using System.Text.Json;

namespace JalveBex.Core.Office365.DTO.Exchange
{
	public class StorageBackupMessage : IStorableObject
	{
		public StorageBackupMessage(EmailMessage emailMessage, Office365ChangeType action, IStorageObject storageObject, TeamsEmail teamsEmail = null)
		{
			EmailMessage = emailMessage;
			Action = action;
			StorageObject = storageObject;
			TeamsEmail = teamsEmail;
		}

		public IStorageObject StorageObject { get; set; }

		/// <summary>
		/// The constructor does not set this, so it stays 0 until a caller assigns it.
		/// </summary>
		public long Size { get; set; }

		public EmailMessage EmailMessage { get; }
		public Office365ChangeType Action { get; }
		public TeamsEmail TeamsEmail { get; }
	}
}
