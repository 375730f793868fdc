/*
 * Keeps a cache of staging volumes and their free space so callers can wait until a staging path
 * has enough room. Start runs a background loop that, at each check interval, refreshes every
 * cached volume from the provider and drops those not needed for longer than the cleanup age.
 * Callers reach volumes through FindVolumeForStagingPath, which adds newly seen volumes to the
 * same list, and their lookups stamp LastTimeNeeded, which keeps a volume from cleanup.
 * UpdateMinFreeSpace sets the percentage that CheckAndWaitForStagingSpace tests against.
 */
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Staging;
using Serilog;

namespace JalveBex.Core.Services.StagingMonitor;

internal sealed class StagingSpaceMonitorService(
    ILogger logger,
    IVolumeStatusProvider volumeStatusProvider,
    TimeSpan? checkInterval = null,
    TimeSpan? waitForStagingInterval = null,
    TimeSpan? cleanupOlderThan = null,
    int retryLimit = 720
) : IStagingSpaceMonitorService
{
    private readonly TimeSpan _checkInterval = checkInterval ?? TimeSpan.FromSeconds(10);
    private readonly TimeSpan _cleanupOlderThan = cleanupOlderThan ?? TimeSpan.FromMinutes(30);
    private readonly List<VolumeStatus> _volumes = [];
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly int _retryLimit = retryLimit;
    private readonly TimeSpan _waitForStagingInterval = waitForStagingInterval ?? TimeSpan.FromSeconds(60);

    public bool IsRunning { get; private set; }

    public void Start()
    {
        if (IsRunning)
            throw new InvalidOperationException("StagingSpaceMonitorService is already running)");

        IsRunning = true;
        _cancellationTokenSource = new CancellationTokenSource();

        // The loop ends when Stop cancels the token, which also cuts short the current delay.
        _ = Task.Run(async () =>
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                UpdateVolumesInfo();
                CleanupUnusedVolumes();
                await Task.Delay(_checkInterval, _cancellationTokenSource.Token);
            }
        }, _cancellationTokenSource.Token);
    }

    public void Stop()
    {
        _cancellationTokenSource?.Cancel();
        IsRunning = false;
    }

    public void Dispose()
    {
        Stop();
        _cancellationTokenSource?.Dispose();
    }

    private bool IsStagingSpaceSufficient(string stagingPath)
    {
        var volume = FindVolumeForStagingPath(stagingPath);
        // An unknown volume counts as sufficient, so callers go ahead instead of waiting.
        if (volume == null)
        {
            logger.WarningWithSource("Couldn't get volume status for staging path `{StagingPath}`", nameof(StagingSpaceMonitorService), nameof(IsStagingSpaceSufficient), stagingPath);
            return true;
        }

        volume.LastTimeNeeded = DateTime.UtcNow;
        // For example, a 1000-byte volume with MinFreeSpacePerc 10 needs more than 100 bytes free;
        // exactly 100 fails because the test is strict, and with the default of 0 any free space
        // passes.
        var minFree = volume.TotalSpace * (volume.MinFreeSpacePerc / 100.0);
        return volume.FreeSpace > minFree;
    }

    public async Task CheckAndWaitForStagingSpace(string stagingPath)
    {
        var retry = 0;
        // The space check runs before the counter, so a path that already has room returns at
        // once; once the counter passes the limit the method returns without error even if space
        // is still short.
        while (!IsStagingSpaceSufficient(stagingPath) && retry++ <= _retryLimit)
        {
            logger
                .WarningWithSource("No space on staging `{Volume}`, waiting for \"{Delay}\" [{Retry}/{RetryLimit}]",
                    nameof(StagingSpaceMonitorService), nameof(CheckAndWaitForStagingSpace), stagingPath, _waitForStagingInterval, retry, _retryLimit);

            // Uses CancellationToken.None, so Stop does not cut these waits short.
            await Task.Delay(_waitForStagingInterval, CancellationToken.None);
            retry++;
        }
    }

    public void UpdateMinFreeSpace(string stagingPath, int stagingMinFree)
    {
        logger.DebugWithSource("Updating minimum staging space for `{StagingPath}` to `{MinFree}%`", nameof(StagingSpaceMonitorService), nameof(UpdateMinFreeSpace), stagingPath, stagingMinFree);
        var volume = FindVolumeForStagingPath(stagingPath);
        if (volume == null)
        {
            logger.WarningWithSource("Couldn't get volume status for staging path `{StagingPath}`", nameof(StagingSpaceMonitorService), nameof(UpdateMinFreeSpace), stagingPath);
            return;
        }

        volume.MinFreeSpacePerc = stagingMinFree;
        volume.LastTimeNeeded = DateTime.UtcNow;
    }

    private VolumeStatus? FindVolumeForStagingPath(string stagingPath)
    {
        // The longest matching mount path wins, so a staging path under a nested mount resolves to
        // that mount and not to its parent. The match is an ordinal prefix check on whole path
        // segments, so "/mnt/data" does not hold "/mnt/data2".
        var existingVolume = _volumes
            .OrderByDescending(v => v.VolumePath.Length)
            .FirstOrDefault(v => (stagingPath + Path.DirectorySeparatorChar).StartsWith(v.VolumePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal));

        if (existingVolume != null)
            return existingVolume;

        // With no cached match the provider is asked; a null result is not cached, so later calls
        // ask again.
        var volume = volumeStatusProvider.From(stagingPath);

        if (volume == null)
            return null;

        _volumes.Add(volume);
        return volume;
    }

    private void UpdateVolumesInfo()
    {
        logger.DebugWithSource("Updating `{Count}` volume status info", nameof(StagingSpaceMonitorService), nameof(UpdateVolumesInfo), _volumes.Count);
        for (var i = 0; i < _volumes.Count; i++)
            _volumes[i] = volumeStatusProvider.Refresh(_volumes[i]);
    }

    private void CleanupUnusedVolumes()
    {
        // Volumes untouched for longer than the cleanup age (30 minutes by default) are removed,
        // and any percentage set through UpdateMinFreeSpace goes with them.
        var toCleanup = _volumes.FindAll(v => DateTime.UtcNow - v.LastTimeNeeded > _cleanupOlderThan);

        _volumes.RemoveAll(v => toCleanup.Contains(v));
        logger.DebugWithSource("Cleaned up `{Count}` volumes", nameof(StagingSpaceMonitorService), nameof(CleanupUnusedVolumes), toCleanup.Count);
    }
}
