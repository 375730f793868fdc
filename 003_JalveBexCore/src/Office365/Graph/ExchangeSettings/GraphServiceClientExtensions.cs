/*
 * Adds an Exchange() extension to a user settings builder, which appends an exchange segment and
 * issues a GET for that URL. The reply is read as ResponseData, carrying the primary, in-place
 * archive and public folder hierarchy mailbox ids.
 */
using Microsoft.Graph;
using System.Threading;
using System.Net.Http;

namespace JalveBex.Core.Office365.Graph.ExchangeSettings;

public static class GraphServiceClientExtensions
{
    public static IExchangeSettingRequestBuilder Exchange (this IUserSettingsRequestBuilder builder)
    {
        return new ExchangeSettingRequestBuilder(builder);
    }
}

public class ExchangeSettingRequestBuilder : BaseRequestBuilder, IExchangeSettingRequestBuilder
{
    public ExchangeSettingRequestBuilder(IUserSettingsRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("exchange"), builder.Client)
    {
    }

    public IExchangeSettingsRequest Request()
    {
        return new ExchangeSettingsRequest(this);
    }
}

public class ExchangeSettingsRequest : BaseRequest, IExchangeSettingsRequest
{
    public ExchangeSettingsRequest(IExchangeSettingRequestBuilder builder)
        : base(builder.RequestUrl, builder.Client)
    {
        Method = HttpMethods.GET;
        ContentType = "application/json; charset=utf-8";
    }

    /// <summary>
    /// The URL comes entirely from the builder chain and no body is sent with the GET.
    /// </summary>
    public async Task<ResponseData> GetAsync(string userId, CancellationToken cancellationToken)
    {
        return await SendAsync<ResponseData>(null, cancellationToken);
    }
}

public record ResponseData(string PrimaryMailboxId, string InPlaceArchiveMailboxId, string PublicFolderHierarchyMailboxId);
