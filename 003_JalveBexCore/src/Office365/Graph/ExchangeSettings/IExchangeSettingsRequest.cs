/*
 * Reads Exchange settings for the given user id.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeSettings;

public interface IExchangeSettingsRequest : IBaseRequest
{
    Task<ResponseData> GetAsync(string userId, CancellationToken cancellationToken);
}
