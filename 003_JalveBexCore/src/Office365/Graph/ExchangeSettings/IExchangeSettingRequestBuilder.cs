/*
 * Creates the request that reads Exchange settings.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeSettings;

public interface IExchangeSettingRequestBuilder : IBaseRequestBuilder
{
    IExchangeSettingsRequest Request();
}
