/*
 * Keeps the agent's heartbeat running in the background. Start launches an unawaited loop that
 * sends the configured GUID, then fetches and applies the remote config when the server reports a
 * newer AgentConfigUpdateTime than Configuration.UpdateTime. It waits HeartBeatInterval between
 * rounds. Stop cancels the shared token source. The loop ends when the delay throws
 * OperationCanceledException, and only then does IsRunning turn false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor;
using JalveBex.Core.Services.Api;
using Serilog;

namespace JalveBex.Core.Services;

public sealed class HeartbeatService : IDisposable
{
    private readonly ICloudRestService _cloudRestService;
    private CancellationTokenSource? _cancellationTokenSource;
    
    public HeartbeatService(
        ILogger logger,
        Configuration configuration,
        CloudRestService.Factory selridorRestServiceFactory)
    {
        Logger = logger;
        Configuration = configuration;

        // The factory is called with null for both arguments.
        _cloudRestService = selridorRestServiceFactory(null, null);
    }
    
    public bool IsRunning { get; private set; }

    private ILogger Logger { get; }
    
    private Configuration Configuration { get; }

    public void Dispose()
    {
        // Cancels the loop before disposing the token source and the REST service it uses.
        Stop();
        
        _cancellationTokenSource?.Dispose();
        _cloudRestService.Dispose();
    }

    public void Start()
    {
        if (!IsRunning)
        {
            IsRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();
            
            // The returned task is not awaited, so Start returns at once and the loop reports
            // errors only through the logger.
            ExecuteHeartbeatLoopAsync(_cancellationTokenSource.Token);
        }
        else
        {
            // IsRunning stays true after Stop until the loop notices cancellation, so calling
            // Start again right after Stop can still throw.
            throw new InvalidOperationException("HeartbeatService is already running");
        }
    }

    public void Stop()
    {
        _cancellationTokenSource?.Cancel();
    }

    private async Task ExecuteHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (_cancellationTokenSource is { Token.IsCancellationRequested: false })
            {
                try
                {
                    // A missing GUID is caught by the handler below, logged, and retried on the
                    // next round.
                    ArgumentNullException.ThrowIfNull(Configuration.Guid, "Configuration.Guid");
                    
                    var response = await _cloudRestService.SendHeartbeatAsync(Configuration.Guid, cancellationToken);
            
                    // Remote config is fetched only when the server's update time is strictly
                    // newer, which avoids a refresh on every beat.
                    if (response.AgentConfigUpdateTime > Configuration.UpdateTime)
                    {
                        var remoteConfig = await _cloudRestService.RefreshAgentConfigAsync(
                            Configuration.Guid, _cancellationTokenSource.Token);
                        
                        Configuration.UpdateRemoteConfig(remoteConfig);
                    }
                }
                catch (Exception ex)
                {
                    // All per-round failures are logged and the loop continues, including
                    // cancellation during a request. The delay below then ends the loop.
                    Logger.Error(ex, "Can't send heartbeat");
                }

                // Passing the token makes cancellation throw from the delay, so Stop does not have
                // to wait out the full interval.
                await Task.Delay(Configuration.HeartBeatInterval, _cancellationTokenSource.Token);
            }
        }
        catch (OperationCanceledException ex)
        {
            Logger.Verbose(ex, "Operation canceled");
        }

        // Reset only here, after the loop has exited, which allows Start to run again.
        IsRunning = false;
    }
}
