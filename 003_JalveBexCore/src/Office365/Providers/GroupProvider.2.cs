/*
 * Reads Microsoft Graph groups and group members, following each page's next-page request until
 * none is left. Group listing uses the Graph delta query. A caller-supplied synchronization token
 * is first checked with a probe delta request and kept only if that probe succeeds; otherwise the
 * previous token is restored. While paging, the SynchronizationToken property is refreshed from
 * each page and again after the last one, so it holds the latest position once enumeration
 * finishes.
 */
namespace JalveBex.Core.Office365.Providers;

using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Exchange;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

public class GroupProvider(ILogger logger, IMSGraphProvider graphProvider) : ExchangeProvider<Microsoft.Graph.Group>(logger), IGroupProvider, IDisposable
{
    private readonly IMSGraphProvider _graphProvider = graphProvider;

    public SynchronizationToken SynchronizationToken { get; private set; }

    /// <summary>
    /// Pages load lazily: the next page is requested only when the consumer reads past the current
    /// one, and the token reaches every request through EnumeratorCancellation.
    /// </summary>
    public async IAsyncEnumerable<DirectoryObject> GetGroupMembersAsync(string id, [EnumeratorCancellation] CancellationToken token = default)
    {
        var members = await _graphProvider.GraphClient.Groups[id]
                                                                  .Members.Request()
                                                                  .GetAsync(token);

        foreach (var member in members)
        {
            yield return member;
        }

        while (members.NextPageRequest is not null)
        {
            members = await members.NextPageRequest.GetAsync(token);
            foreach (var member in members)
            {
                yield return member;
            }
        }
    }


    public async Task<Microsoft.Graph.Group> GetGroupAsync(string id, CancellationToken token = default)
    {
        return await _graphProvider.GraphClient.Groups[id].Request().GetAsync(token);
    }

    public async IAsyncEnumerable<Microsoft.Graph.Group> GetGroupsAsync(SynchronizationToken synchronizationToken = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This set lives for one enumeration only, so duplicate ids are skipped across the pages
        // of a single call but not between calls.
        var uniqueObjects = new HashSet<string>();

        Logger.Debug("Method: {@MethodName}, Parameter: {@ParameterName}, Value: {@ParameterValue}", nameof(GetGroupsAsync), nameof(synchronizationToken), synchronizationToken);

        List<Option> queryOptions = [];

        // With a null or unset token no query option is added, so the delta request starts from
        // scratch.
        if (synchronizationToken is not null && synchronizationToken.IsSet)
        {
            // The property is overwritten before validation because IsTokenValidAsync reads the
            // property rather than taking a parameter; the saved value allows a rollback if the
            // probe fails.
            var previousToken = SynchronizationToken;
            SynchronizationToken = synchronizationToken;
            if (await IsTokenValidAsync())
            {
                var queryOption = GetQueryOption(SynchronizationToken);
                if (queryOption is not null)
                    queryOptions.Add(queryOption);
            }
            else
            {
                SynchronizationToken = previousToken;
            }
        }

        var groups = await _graphProvider.GraphClient.Groups.Delta()
            .Request(queryOptions)
            .GetAsync(cancellationToken);

        foreach (var group in groups)
        {
            if (!uniqueObjects.Add(group.Id))
            {
                Logger.DebugWithSource("Group '{GroupId}' is already returned. Skip", nameof(GroupProvider), nameof(GetGroupAsync), group.Id);
                continue;
            }
            yield return group;
        }

        // Loop through pages of groups received and yield results
        while (groups.NextPageRequest != null)
        {
            // The token is taken from the page just yielded, before moving on, so an enumeration
            // stopped part-way still leaves a token from the last page fully read.
            if (JalveBex.Core.Office365.Infrastructure.Helpers.SynchronizationTokenHelper.TrySetToken(groups, out var tempToken))
            {
                SynchronizationToken = tempToken;
            }

            groups = await groups.NextPageRequest.GetAsync(cancellationToken);

            foreach (var group in groups)
            {
                if (!uniqueObjects.Add(group.Id))
                {
                    Logger.DebugWithSource("Group '{GroupId}' is already returned. Skip", nameof(GroupProvider), nameof(GetGroupAsync), group.Id);
                    continue;
                }
                yield return group;
            }
        }

        // After the loop, groups is the final page, which gets the same token extraction as the
        // earlier ones.
        if (groups is not null && JalveBex.Core.Office365.Infrastructure.Helpers.SynchronizationTokenHelper.TrySetToken(groups, out var temp))
        {
            SynchronizationToken = temp;
        }
    }

    /// <summary>
    /// Returns true only if a delta request with the current token succeeds. Any exception becomes
    /// false. The probe passes no cancellation token and discards its page, so a valid token costs
    /// one extra request.
    /// </summary>
    private async Task<bool> IsTokenValidAsync()
    {
        try
        {
            List<Option> queryOptions = [];

            var queryOption = GetQueryOption(SynchronizationToken);
            if (queryOption is not null)
                queryOptions.Add(queryOption);

            _ = await _graphProvider.GraphClient.Groups.Delta()
                                        .Request(queryOptions)
                                        .GetAsync();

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
