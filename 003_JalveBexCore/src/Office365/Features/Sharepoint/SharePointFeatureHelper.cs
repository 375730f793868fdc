using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;
using Serilog;
using Newtonsoft.Json;
using System.Net;

namespace JalveBex.Core.Office365.Features.Sharepoint;

/// <summary>
/// Site lookup and URL helpers shared by the SharePoint backup and restore features.
/// </summary>
public static class SharePointFeatureHelper
{
    /// <summary>
    /// Returns null after five lookups that all report "not found", waiting 60 s after each one,
    /// which is about five minutes in all. An unauthenticated error or a general exception throws
    /// TeamSiteUnavailableException at once.
    /// </summary>
    public static async Task<Site?> GetSiteAsync(string siteId, GraphServiceClient graphServiceClient,
        FeatureHelper featureHelper, CancellationToken token)
    {
        var maxRetryCount = 5;
        var pollingDelay = 60000;
        var retryCount = 1;

        var retry = 0;
        do
        {
            retry = 0;

            try
            {
                // A successful call returns right away. Only the ServiceException cases below are
                // caught; any other exception propagates.
                return await graphServiceClient.Sites[siteId].Request().GetAsync(token);
            }
            catch (ServiceException e) when (e.IsMatch("itemNotFound") || e.IsMatch("ResourceNotFound") ||
                                             e.IsMatch("NotFound") || e.IsMatch("UnknownError") &&
                                             e.StatusCode == HttpStatusCode.NotFound)
            {
                // A not-found answer is treated as temporary, because a new or moved site can take
                // time to become visible.
                retry = 1;
            }
            catch (ServiceException e) when (e.IsMatch("unauthenticated") ||
                                             e.IsMatch("generalException")) // Site probably changed url address
            {
                featureHelper.Logger.ErrorWithSource(
                    $"Couldn't get site '{siteId}', it might be temporary unavailable due to site address change",
                    nameof(SharePointFeatureHelper), nameof(GetSiteAsync));
                throw new TeamSiteUnavailableException($"Couldn't get site '{siteId}'", e);
            }

            if (retry is 1)
            {
                featureHelper.Logger.Warning("Failed to get Site, retrying in {Delay}s... [{RetryNo}/{RetryLimit}]",
                    pollingDelay / 1000, retryCount, maxRetryCount);
                // Cancellation during the wait throws instead of returning null.
                await Task.Delay(pollingDelay, token);
            }

            // The counter moves on after each attempt: 1 becomes 2, then 3, and so on. The loop
            // stops once it passes 5, or earlier if the token is cancelled.
            retry = ++retryCount;
        } while (retry <= maxRetryCount && !token.IsCancellationRequested);

        return null;
    }

    /// <summary>
    /// Returns an empty string for null metadata, for metadata that deserializes to null, or for
    /// metadata with no "webUrl" key.
    /// </summary>
    public static string WebUrlFromMetadata(string? metadata)
    {
        if (metadata is null) return string.Empty;

        var metadataJson =
            JsonConvert.DeserializeObject<Dictionary<string, object>>(metadata);

        // Removing the trailing slash lets the URL be used directly as a site address.
        if (metadataJson is not null && metadataJson.TryGetValue("webUrl", out var webUrlToken))
        {
            // Even though 'webUrl' can have percent encoded characters like '~', for example: 'MyDocument~5F123~2Edocx'
            // or html encoded O_o characters like '&amp;' , the the site name shouldn't be changed (all spaces from 'Team Site' will become '%20' etc.)
            // as it uses for creating SHP context with a site URL (if we get the site with Site.GetById() and/or if that site was deleted within 14 days).
            return Uri.UnescapeDataString((string)webUrlToken).TrimEnd('/');
        }

        return string.Empty;
    }

    public static string ChannelNameFromDriveItem(DriveItem item)
    {
        return Uri.UnescapeDataString(item.WebUrl).Split('/')[6];
    }
}
