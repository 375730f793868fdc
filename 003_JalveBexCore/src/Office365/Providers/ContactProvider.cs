using JalveBex.Core.Office365.Infrastructure.Handlers;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Contacts of a user's mailbox through Microsoft Graph. The Graph provider is the caller's and is
/// not disposed here.
/// </summary>
public class ContactProvider : IDisposable
{
    public delegate ContactProvider Factory(ILogger logger, TransferTimeHandler transferTimeHandler, Configuration configuration,
        IMSGraphProvider graphProvider);

    private readonly ILogger _logger;
    private readonly TransferTimeHandler _transferTimeHandler;
    private readonly Configuration _configuration;
    private readonly IMSGraphProvider _graphProvider;

    public ContactProvider(ILogger logger, TransferTimeHandler transferTimeHandler, Configuration configuration, IMSGraphProvider graphProvider)
    {
        _logger = logger;
        _transferTimeHandler = transferTimeHandler;
        _configuration = configuration;
        _graphProvider = graphProvider;
    }

    public void Dispose()
    {
    }
}
