/*
 * Reads Microsoft Graph groups and group members, following each result page's NextPageRequest
 * until none remains, so results stream lazily page by page. Group listing uses the delta
 * endpoint. A caller-supplied synchronization token is first tested with a probe delta request and
 * is adopted only if that request succeeds. While pages are read, the SynchronizationToken
 * property is updated from whatever SynchronizationTokenHelper extracts from each page.
 */
namespace JalveBex.Core.Office365.Providers;

using DTO;
using JalveBex.Core.Infrastructure.Extensions;
using Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

public class GroupProvider : ExchangeProvider<Group>, IGroupProvider
{
    private readonly IMSGraphProvider _graphProvider;

    public GroupProvider(ILogger logger, IMSGraphProvider graphProvider) : base(logger)
    {
        _graphProvider = graphProvider;
    }

    /// <summary>
    /// State shared by GetGroupsAsync and IsTokenValidAsync. The probe reads this property rather
    /// than taking a parameter.
    /// </summary>
    public SynchronizationToken? SynchronizationToken { get; private set; }

    /// <summary>
    /// Each further page is requested only when the consumer iterates past the previous one, and
    /// the cancellation token goes to every page request.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> GetGroupMembersAsync(string id, [EnumeratorCancellation] CancellationToken token = default)
    {
        var groupMembersPage = await _graphProvider.GraphClient.Groups[id].Members.Request().GetAsync(token);
        foreach (var item in groupMembersPage)
        {
            yield return item;
        }

        while (groupMembersPage.NextPageRequest != null)
        {
            groupMembersPage = await groupMembersPage.NextPageRequest.GetAsync(token);
            foreach (var item in groupMembersPage)
            {
                yield return item;
            }
        }
    }

    public async Task<Group> GetGroupAsync(string id, CancellationToken token = default)
    {
        return await _graphProvider.GraphClient.Groups[id].Request().GetAsync(token);
    }

    public async IAsyncEnumerable<Group> GetGroupsAsync(SynchronizationToken? synchronizationToken = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Ids already yielded in this enumeration. A group that appears on more than one delta
        // page is yielded once and later copies are skipped.
        var exceptions = new HashSet<string>();

        Logger.Debug("Method: {@MethodName}, Parameter: {@ParameterName}, Value: {@ParameterValue}", nameof(GetGroupsAsync), nameof(synchronizationToken), synchronizationToken);
        var options = new List<Option>();

        if (synchronizationToken != null && synchronizationToken.IsSet)
        {
            var previousToken = SynchronizationToken;
            // The candidate must be stored before probing because IsTokenValidAsync reads the
            // property.
            SynchronizationToken = synchronizationToken;
            if (!await IsTokenValidAsync())
            {
                // On a failed probe the previous value is restored and no token option is added,
                // so the delta request starts without one.
                SynchronizationToken = previousToken;
            }
            else
            {
                SynchronizationToken = synchronizationToken;

                var queryOption = GetQueryOption(SynchronizationToken);
                if (queryOption != null)
                {
                    options.Add(queryOption);
                }
            }
        }

        var groupPage = await _graphProvider.GraphClient.Groups.Delta().Request(options).GetAsync(cancellationToken);

        foreach (var item in groupPage)
        {
            if (!exceptions.Add(item.Id))
            {
                Logger.DebugWithSource("Group '{GroupId}' is already returned. Skip", nameof(GroupProvider), nameof(GetGroupAsync), item.Id);
                continue;
            }

            yield return item;
        }

        while (groupPage.NextPageRequest != null)
        {
            // The token is captured from the current page before the next page is fetched, so the
            // property tracks progress while pages are read.
            if (SynchronizationTokenHelper.TrySetToken(groupPage, out var token))
            {
                SynchronizationToken = token;
            }

            groupPage = await groupPage.NextPageRequest.GetAsync(cancellationToken);

            foreach (var item in groupPage)
            {
                if (!exceptions.Add(item.Id))
                {
                    Logger.DebugWithSource("Group '{GroupId}' is already returned. Skip", nameof(GroupProvider), nameof(GetGroupAsync), item.Id);
                    continue;
                }

                yield return item;
            }
        }

        // The last page has no NextPageRequest, so the loop never read its token; it is taken
        // here.
        if (groupPage != null)
        {
            if (SynchronizationTokenHelper.TrySetToken(groupPage, out var token))
            {
                SynchronizationToken = token;
            }
        }
    }

    /// <summary>
    /// Any exception from the probe request counts as an invalid token. The probe's result page is
    /// discarded, and no cancellation token is passed to it.
    /// </summary>
    private async Task<bool> IsTokenValidAsync()
    {
        try
        {
            var options = new List<Option>();
            var queryOption = GetQueryOption(SynchronizationToken);

            if (queryOption != null)
            {
                options.Add(queryOption);
            }

            await _graphProvider.GraphClient.Groups.Delta().Request(options).GetAsync();

            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
    }

    public delegate IGroupProvider Factory(ILogger logger, IMSGraphProvider graphProvider);
}
