using JalveBex.Core.Infrastructure.Staging;
using JalveBex.Core.Services.StagingMonitor;
using Serilog;
using Xunit;

namespace JalveBex.Tests;

public class StagingSpaceMonitorTests
{
    private static readonly TimeSpan WaitForStaging = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Two mounts of 1000 bytes, one beside the other: /mnt/data with half of it free, /mnt/data2 with 5%.
    /// </summary>
    private sealed class Mounts : IVolumeStatusProvider
    {
        public VolumeStatus From(string stagingPath) => stagingPath.StartsWith("/mnt/data2/")
            ? new VolumeStatus { VolumePath = "/mnt/data2", TotalSpace = 1000, FreeSpace = 50 }
            : new VolumeStatus { VolumePath = "/mnt/data", TotalSpace = 1000, FreeSpace = 500 };

        public VolumeStatus Refresh(VolumeStatus volumeStatus) => volumeStatus;
    }

    private static StagingSpaceMonitorService Monitor(TimeSpan? cleanupOlderThan = null) =>
        new(new LoggerConfiguration().CreateLogger(), new Mounts(), TimeSpan.FromMilliseconds(100), WaitForStaging, cleanupOlderThan, retryLimit: 0);

    /// <summary>
    /// Whether the check for space on the staging path waited, that is found too little free space.
    /// A check that finds enough space returns at once; half the wait tells the two apart, as a
    /// timer may end a little before its whole interval by the clock.
    /// </summary>
    private static bool Waits(StagingSpaceMonitorService monitor, string stagingPath)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        monitor.CheckAndWaitForStagingSpace(stagingPath).Wait();
        return started.Elapsed >= WaitForStaging / 2;
    }

    [Fact]
    public void A_staging_path_resolves_to_its_own_mount_and_not_to_a_mount_whose_name_starts_its_own()
    {
        var monitor = Monitor();
        monitor.UpdateMinFreeSpace("/mnt/data/staging", 10);
        monitor.UpdateMinFreeSpace("/mnt/data2/staging", 10);

        Assert.True(Waits(monitor, "/mnt/data2/staging"));
        Assert.False(Waits(monitor, "/mnt/data/staging"));
    }

    [Fact]
    public void Setting_the_minimum_again_keeps_the_volume_and_its_minimum_past_the_cleanup_age_from_its_first_use()
    {
        var monitor = Monitor(cleanupOlderThan: TimeSpan.FromSeconds(2));
        monitor.Start();
        monitor.UpdateMinFreeSpace("/mnt/data2/staging", 10);
        Thread.Sleep(1500);
        monitor.UpdateMinFreeSpace("/mnt/data2/staging", 10);
        Thread.Sleep(1000);

        var waited = Waits(monitor, "/mnt/data2/staging");
        monitor.Dispose();

        Assert.True(waited);
    }
}
