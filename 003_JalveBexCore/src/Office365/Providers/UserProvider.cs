/*
 * Reads users from the Graph beta endpoint as a delta query and yields them page by page. Within
 * one enumeration, a later user whose lowercased mail repeats one already yielded is skipped. A
 * caller-supplied synchronization token is used only after a trial delta request with it succeeds,
 * and SynchronizationToken is then replaced as pages are read. User purpose lookups try one
 * endpoint, fall back to a second, and end with UNKNOWN instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;
using UserPurpose = JalveBex.Core.Office365.DTO.Graph.UserPurpose;

namespace JalveBex.Core.Office365.Providers
{
    public class UserProvider : ExchangeProvider<User>, IUserProvider, IDisposable
    {
        public delegate IUserProvider Factory(ILogger logger, IMSGraphProvider graphProvider);

        private readonly IMSGraphProvider _graphProvider;

        /// <summary>
        /// Set to the input token only when that token passes validation, then replaced by
        /// TrySetToken as pages are read, so read it after the enumeration finishes.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; private set; }

        public UserProvider(ILogger logger, IMSGraphProvider msGraphProvider) : base(logger)
        {
            _graphProvider = msGraphProvider;
        }

        public void Dispose()
        {
        }

        public async IAsyncEnumerable<User> GetUsersAsync(SynchronizationToken? synchronizationToken = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            Logger.Debug("Method: {@MethodName}, Parameter: {@ParameterName}, Value: {@ParameterValue}",
                nameof(GetUsersAsync),
                nameof(synchronizationToken),
                synchronizationToken);

            // Keyed by lowercased mail and kept for one call only, so duplicates are detected
            // within a single enumeration and not across calls.
            var uniqueUsersEmails = new Dictionary<string, User>();
            var queryOptions = new List<Option>();

            // A token that is missing, unset or rejected leaves queryOptions empty, so the delta
            // query is sent without a token.
            if (synchronizationToken != null && synchronizationToken.IsSet)
            {
                var validTokenSet = await IsTokenValidAsync(synchronizationToken);

                if (validTokenSet)
                {
                    SynchronizationToken = synchronizationToken;

                    var option = GetQueryOption(SynchronizationToken);
                    if (option != null) queryOptions.Add(option);
                }
            }

            // Only the first page is fetched here; later pages come through NextPageRequest below.
            var usersPage =  await _graphProvider
                .BetaGraphClient
                .Users
                .Delta().Request(queryOptions).GetAsync(cancellationToken);

            foreach (var user in usersPage)
            {
                var userEmail = user.Mail?.ToLower();
                if (string.IsNullOrEmpty(userEmail))
                    Logger.DebugWithSource("Get user '{Id}' without mail", nameof(UserProvider),
                        nameof(GetUsersAsync), user.Id);

                // Users without mail are always yielded; otherwise TryAdd fails on a repeat. Of
                // two users whose mail differs only in letter case, the first is yielded and the
                // second is only logged together with the first.
                if (string.IsNullOrEmpty(userEmail) || uniqueUsersEmails.TryAdd(userEmail, user))
                {
                    yield return user;
                    continue;
                }

                var firstUser = uniqueUsersEmails[userEmail];
                Logger.DebugWithSource(
                    "User already returned: {email}. First user: {@first}. LastUser: {@last}",
                    nameof(UserProvider), nameof(GetUsersAsync), user.Mail ?? string.Empty, firstUser, user);
            }

            while (usersPage.NextPageRequest != null)
            {
                // The token is read from the current page before moving on, so each page's token
                // replaces the previous one.
                if (SynchronizationTokenHelper.TrySetToken(usersPage, out var token)) SynchronizationToken = token;

                usersPage = await usersPage.NextPageRequest.GetAsync(cancellationToken);

                foreach (var user in usersPage)
                {
                    var userEmail = user.Mail?.ToLower();
                    if (string.IsNullOrEmpty(userEmail))
                        Logger.DebugWithSource("Get user '{Id}' without mail", nameof(UserProvider),
                            nameof(GetUsersAsync), user.Id);

                    if (string.IsNullOrEmpty(userEmail) || uniqueUsersEmails.TryAdd(userEmail, user))
                    {
                        yield return user;
                        continue;
                    }

                    var firstUser = uniqueUsersEmails[userEmail];
                    Logger.DebugWithSource(
                        "User already returned: {email}. First user: {@first}. LastUser: {@last}",
                        nameof(UserProvider), nameof(GetUsersAsync), user.Mail ?? string.Empty, firstUser, user);
                }
            }

            // After the last page, whose NextPageRequest is null, its token is read once more to
            // capture the final state.
            if (usersPage != null)
                if (SynchronizationTokenHelper.TrySetToken(usersPage, out var newToken))
                    SynchronizationToken = newToken;
        }

        public async Task<UserPurpose> GetUserPurposeAsync(string userId, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception here, cancellation included, falls through to the second purpose
                // endpoint.
                return await _graphProvider
                    .BetaGraphClient
                    .Users[userId]
                    .UserPurpose()
                    .GetAsync(cancellationToken);
            }
            catch
            {
                return await GetUserPurposeV2Async(userId, cancellationToken);
            }
        }

        private async Task<UserPurpose> GetUserPurposeV2Async(string userId, CancellationToken token)
        {
            try
            {
                return await _graphProvider
                    .BetaGraphClient
                    .Users[userId]
                    .UserPurposeV2()
                    .GetAsync(token);
            }
            catch (Exception e)
            {
                // The warning covers only the second failure; the first endpoint's exception is
                // not logged.
                Logger.Warning(e, "Can't get information about UserPurpose");
                return UserPurpose.UNKNOWN;
            }
        }
        
        /// <summary>
        /// Checks a token by sending one delta request with it and discarding the returned page;
        /// any exception counts as an invalid token.
        /// </summary>
        private async Task<bool> IsTokenValidAsync(SynchronizationToken synchronizationToken)
        {
            try
            {
                var queryOptions = new List<Option>();
                var option = GetQueryOption(synchronizationToken);

                if (option != null) queryOptions.Add(option);
                await _graphProvider.BetaGraphClient.Users.Delta().Request(queryOptions).GetAsync();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
