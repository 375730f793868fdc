#region using
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;
#endregion

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Wraps the Graph contact folder endpoints for one user at a time. The synchronization token is
/// the only mutable state it carries between calls.
/// </summary>
public class ContactFolderProvider(ILogger logger, IMSGraphProvider graphProvider) 
	: ExchangeProvider<ContactFolder>(logger), IContactFolderProvider
{
	#region private fields	
	private readonly IMSGraphProvider _graphProvider = graphProvider;
	#endregion

	#region properties
	//Delta token used for "Delta" action
	public SynchronizationToken SynchronizationToken { get; private set; } = new();
	#endregion

	#region methods
	/// <summary>
	/// This method creates a new contact folder in user's contacts in Outlook
	/// </summary>
	/// <param name="userId">The user</param>
	/// <param name="parentFolderId">The parent contact folder id</param>
	/// <param name="displayName">The folder's display name</param>
	/// <param name="additionalData">User's additional information</param>
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>		
	public async Task<ContactFolder> CreateAsync(string userId, string parentFolderId, string displayName, IDictionary<string, object> additionalData = null, CancellationToken token = default)
	{
		userId.ThrowIfNullOrWhiteSpace(nameof(userId));
		parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));
		displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));

		Logger.Debug("Method: {@MethodName}", "CreateAsync");
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "parentFolderId", parentFolderId);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "displayName", displayName);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "additionalData", additionalData);

		var folder = new ContactFolder
		{
			ParentFolderId = parentFolderId,
			DisplayName = displayName,
		};
		// The folder is posted under the parent's ChildFolders collection, so the request path
		// decides the parent. Setting ParentFolderId on the body is kept for consistency with that
		// path.
		return await _graphProvider.GraphClient.Users[userId].ContactFolders[parentFolderId].ChildFolders.Request().AddAsync(folder);
	}

	/// <summary>
	/// This method deletes a contact folder of the user's contacts in Outlook
	/// </summary>
	public async Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
	{
		userId.ThrowIfNullOrWhiteSpace(nameof(userId));
		entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

		await _graphProvider.GraphClient.Users[userId].ContactFolders[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
	}

	/// <summary>
	///		This method retrieves the child contact folders to the parent contact folder
	/// </summary>
	/// <param name="userId">The user</param>
	/// <param name="parentFolderId">The parent folder id</param>
	/// <param name="additionalData">User's additional information</param>		
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>		
	public async IAsyncEnumerable<ContactFolder> GetChildrenAsync(string userId, string parentFolderId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
	{
		// This enumerates every folder the user has and filters locally by ParentFolderId. The
		// cost grows with the total number of folders, not with the number of children.
		await foreach (var item in GetExistingFoldersAsync(userId, token.GetValueOrDefault()))
		{
			if (item.ParentFolderId == parentFolderId)
				yield return item;
		}
	}

	/// <summary>
	///		This method retrieves the existing contact folders. Supports "@odata.nextLink" paging
	/// </summary>
	/// <param name="userId"></param>
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>		
	public async IAsyncEnumerable<ContactFolder> GetExistingFoldersAsync(string userId, [EnumeratorCancellation] CancellationToken token = default)
	{
		userId.ThrowIfNullOrWhiteSpace(nameof(userId));

		Logger.Verbose("Method: {@MethodName}, Parameter: {@ParameterName}, Value: {@ParameterValue}",
						"GetExistingFoldersAsync",
						"userId", userId);

		// The delta endpoint is called without a token, so it returns the full current folder set.
		// It serves here as a plain listing that supports paging.
		var result = await _graphProvider.BetaGraphClient.Users[userId].ContactFolders
			.Delta()
			.Request()
			.GetAsync(token);
		foreach (var folder in result)
			yield return folder;

		// The loop follows next-page links until none remain. A delta link on the last page is
		// ignored, because nothing here stores a token.
		while (result.NextPageRequest is not null)
		{
			result = await result.NextPageRequest.GetAsync(token);

			foreach (var folder in result)
				yield return folder;
		}
	}

	/// <summary>
	/// This method retrieves a contact folder by id. If the contact folder id is not set then it returns the default contacts folder
	/// </summary>
	/// <param name="userId">The user</param>
	/// <param name="entityId">The contact folder id</param>
	/// <param name="additionalData">User's additional information</param>		
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>		
	public async Task<ContactFolder> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
	{
		userId.ThrowIfNullOrWhiteSpace(nameof(userId));

		Logger.Debug("Method: {@MethodName}", "GetEntityAsync");
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "entityId", entityId);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "additionalData", additionalData);

		// Null or empty falls back to the default Contacts folder. A whitespace-only id is passed
		// on to the service unchanged.
		return string.IsNullOrEmpty(entityId)
			? await GetContactFolderAsync(userId, null, token)
			: await _graphProvider.BetaGraphClient.Users[userId].ContactFolders[entityId].Request().GetAsync(token ?? CancellationToken.None);
	}

	/// <summary>
	/// This method retrieves the changes to the contact folders in the user's Outlook, starting from the synchronization token when it is still valid
	/// </summary>
	/// <returns>Returns the changed contact folders in the user's Outlook</returns>
	/// <param name="userId">The user</param>
	/// <param name="parentFolderId">The contact folder id</param>
	/// <param name="synchronizationToken">Synchronization token</param>
	/// <param name="additionalData">User's additional information</param>
	/// <param name="token">Cancellation token</param>
	public async IAsyncEnumerable<ContactFolder> GetIncrementalChangesAsync(string userId, string parentFolderId, Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));

        Logger.Debug("Method: {@MethodName}", "GetIncrementalChangesAsync");
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "token", token);

        var options = new List<Option>();
        // A token is sent only when it is set and still accepted by the service. Otherwise the
        // request goes out with no options and the service returns a full enumeration rather than
        // changes.
        var validateSynchronizationToken = synchronizationToken is {IsSet: true};
        if (validateSynchronizationToken && await IsTokenValidAsync(userId, synchronizationToken))
        {
            //Set existing synchronization token
            SynchronizationToken = synchronizationToken;

            var tokenOption = GetQueryOption(SynchronizationToken);
            if (tokenOption != null)
                options.Add(tokenOption);
        }

        var result = await _graphProvider.BetaGraphClient.Users[userId].ContactFolders
	        .Delta()
	        .Request(options)
	        .GetAsync(token ?? CancellationToken.None);
        foreach (var folder in result)
            yield return folder;

        // Each page after the first carries a next-page link, so a token read here is provisional.
        // The final page, handled after the loop, is the one expected to hold the delta link.
        while (result.NextPageRequest is not null)
        {
            //Handle synchronization result
            if (SynchronizationTokenHelper.TrySetToken(result, out var synchronizationTokenFromResult))
                SynchronizationToken = synchronizationTokenFromResult;

            // This blocks on the task with .Result instead of awaiting it. A failure here arrives
            // wrapped in an AggregateException rather than the service exception itself.
            result = result.NextPageRequest.GetAsync(token ?? CancellationToken.None).Result;

            foreach (var folder in result)
                yield return folder;
        }

        // If no page ever yields a token, the property keeps the caller's token when it validated,
        // or its earlier value otherwise.
        if (result != null && SynchronizationTokenHelper.TrySetToken(result, out var lastPageToken))
        {
            SynchronizationToken = lastPageToken;
        }
    }

	/// <summary>
	/// This method gets a contact folder by user
	/// </summary>
	/// <param name="userId">The user</param>
	/// <param name="additionalData">User's additional information</param>		
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>		
	async Task<ContactFolder> GetContactFolderAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
	{
		userId.ThrowIfNullOrWhiteSpace(nameof(userId));

		Logger.Debug("Method: {@MethodName}", "GetContactFolderAsync");
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
		Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "additionalData", additionalData);

		// The folder is addressed by the well-known name "Contacts" rather than by an id. This
		// always resolves to the user's default contacts folder.
		var folder = await _graphProvider.GraphClient.Users[userId].ContactFolders[WellKnownContactFolderName.Contacts.ToString()].Request().GetAsync(token ?? CancellationToken.None);
		return folder;
	}

	/// <summary>
	/// This method gets the parent folder id by user's contact folder
	/// </summary>
	/// <param name="userId">The user</param>
	/// <param name="additionalData">User's additional information</param>		
	/// <param name="token">Cancellation token</param>
	/// <returns></returns>	
	public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
	{
		var folder = await GetContactFolderAsync(userId, additionalData, token);
		// This returns the parent of the default Contacts folder, not the Contacts folder itself.
		return folder.ParentFolderId;
	}

	/// <summary>
	/// This method gets the user's contact folder's id
	/// </summary>
	/// <returns></returns>	
	public async Task<string> GetContactFolderIdAsync(string userId)
	{
		var folder = await GetContactFolderAsync(userId);
		return folder.Id;
	}

	/// <summary>
	/// This method will check for changes in contacts
	/// </summary>
	/// <param name="userId"></param>
	/// <param name="parentFolderId"></param>
	/// <param name="synchronizationToken"></param>
	/// <returns></returns>
	public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null)
	{
		var options = new List<Option>();
		// A null token still reaches GetQueryOption, so its handling of null decides the options.
		// A token that exists but is not set is skipped, and the delta runs without one.
		if (synchronizationToken == null || synchronizationToken.IsSet)
		{
			var tokenOption = GetQueryOption(synchronizationToken);
			if (tokenOption != null)
				options.Add(tokenOption);
		}

		var result = await _graphProvider.BetaGraphClient.Users[userId].ContactFolders[parentFolderId].Contacts
			.Delta()
			.Request(options)
			.GetAsync();
		// Any item in the first page counts as a change. Further pages are never requested.
		return result.Any();
	}

	/// <summary>
	/// This method will verify if the token is still valid
	/// </summary>
	/// <param name="userId"></param>
	/// <param name="token"></param>
	/// <param name="canRetry"></param>
	/// <returns></returns>
	async Task<bool> IsTokenValidAsync(string userId, SynchronizationToken token, bool canRetry = true)
	{
		Logger.Debug("Method: {@MethodName}", "IsTokenValidAsync");

		var isValid = true;
		try
		{
			var options = new List<Option>();
			var tokenOption = GetQueryOption(token);
			if (tokenOption != null)
				options.Add(tokenOption);

			_ = await _graphProvider.BetaGraphClient.Users[userId].ContactFolders
				.Delta()
				.Request(options)
				.GetAsync();
		}
		catch (Exception e)
		{
			isValid = false;
			// The message is matched only when it sits on the inner exception. A ServiceException
			// thrown directly is not logged here, though it still marks the token invalid.
			if (e.InnerException is ServiceException innerException)
			{
				if (innerException.IsMatch("SyncStateNotFound"))
					Logger.ErrorWithSource(innerException, "synchronization token expired", nameof(ContactFolderProvider),
						nameof(IsTokenValidAsync));
				else
					Logger.ErrorWithSource(innerException, "has thrown exception", nameof(ContactFolderProvider),
						nameof(IsTokenValidAsync));
			}

			// There is exactly one retry, because the nested call passes canRetry false. So a
			// token is reported invalid only after two failed requests.
			if (canRetry)
				isValid = await IsTokenValidAsync(userId, token, false);
		}

		// Wrapping the result in Task.FromResult adds nothing, since isValid is already a plain
		// bool.
		return await Task.FromResult(isValid);
	}

	public void Dispose()
	{
	}

	#endregion

	#region Factory pattern
	public delegate IContactFolderProvider Factory(ILogger logger, IMSGraphProvider msGraphProvider, Dictionary<Selridor.Enum.AdditionalProperties, object> additionalProperties);
	#endregion
}
