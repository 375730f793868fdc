using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Events of a user's calendars through Microsoft Graph. The Graph provider is the caller's and is
/// not disposed here.
/// </summary>
public class EventProvider : IDisposable
{
    public delegate EventProvider Factory(ILogger logger, IMSGraphProvider graphProvider, TransferTimeHandler transferTimeHandler,
        Configuration configuration, Dictionary<AdditionalProperties, dynamic> additionalProperties);

    private readonly ILogger _logger;
    private readonly IMSGraphProvider _graphProvider;
    private readonly TransferTimeHandler _transferTimeHandler;
    private readonly Configuration _configuration;
    private readonly Dictionary<AdditionalProperties, dynamic> _additionalProperties;

    public EventProvider(ILogger logger, IMSGraphProvider graphProvider, TransferTimeHandler transferTimeHandler, Configuration configuration,
        Dictionary<AdditionalProperties, dynamic> additionalProperties)
    {
        _logger = logger;
        _graphProvider = graphProvider;
        _transferTimeHandler = transferTimeHandler;
        _configuration = configuration;
        _additionalProperties = additionalProperties;
    }

    public void Dispose()
    {
    }
}
