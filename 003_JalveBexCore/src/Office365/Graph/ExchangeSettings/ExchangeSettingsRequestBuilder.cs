/*
 * Reads a user's Exchange settings by appending "exchange" to a user settings builder's URL and
 * sending a GET request. The JSON reply is deserialized into ResponseData, whose single field is
 * the primary mailbox id.
 */
using Microsoft.Graph;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Graph.ExchangeSettings;

public static class GraphServiceClientExtensions
{
    public static IExchangeSettingRequestBuilder Exchange(this IUserSettingsRequestBuilder builder)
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
    /// The result of SendAsync is returned without a null check.
    /// </summary>
    public async Task<ResponseData> GetAsync(string userId,
        CancellationToken cancellationToken)
    {
        var responseData = await SendAsync<ResponseData>(null, cancellationToken, HttpCompletionOption.ResponseContentRead);
        return responseData;
    }
}

/// <summary>
/// The reply body is expected to carry a PrimaryMailboxId property.
/// </summary>
public record ResponseData
(
    string PrimaryMailboxId
);
