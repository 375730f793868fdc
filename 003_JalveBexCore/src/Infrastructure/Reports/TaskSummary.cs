/*
 * Records a task's outcome as counts, sizes and timings and serializes them with Newtonsoft.Json
 * under camelCase keys. Most values are fixed by the ten-argument constructor behind private
 * setters, while Partial, TotalProcessingTime, Size and BackupTransferTime stay publicly settable.
 * The failure count and the duration are not stored but computed on read from other members.
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.Reports;

public record TaskSummary : ISummary
{
    /// <summary>
    /// Leaves every member at its default; neither constructor sets the account, action, Partial or
    /// processing time.
    /// </summary>
    public TaskSummary()
    {
    }

    public TaskSummary
        (
        int totalObjects,
        int totalSkippedObjects,
        int totalSuccessfulObjects,
        int totalDirectories,
        int totalProcessedDirectories,
        int totalSkippedDirectories,
        long size,
        TimeSpan backupTransferTime,
        long deltaSize, 
        int deltaSuccessfulObjects)
    {
        TotalObjects = totalObjects;
        TotalSkippedObjects = totalSkippedObjects;
        TotalSuccessfulObjects = totalSuccessfulObjects;
        TotalDirectories = totalDirectories;
        TotalProcessedDirectories = totalProcessedDirectories;
        TotalSkippedDirectories = totalSkippedDirectories;
        Size = size;
        BackupTransferTime = backupTransferTime.Milliseconds;
        DeltaSuccessfulObjects = deltaSuccessfulObjects;
        DeltaSize = deltaSize;
    }

    /// <summary>
    /// These are the backing fields for the properties below, whose accessors read and write them
    /// with no checks.
    /// </summary>
    private string userEmailAccount;
    private string action;
    private bool? partial;
    private int totalObjects;
    private int totalSkippedObjects;
    private int totalSuccessfulObjects;
    private int totalDirectories;
    private int totalProcessedDirectories;
    private int totalSkippedDirectories;
    private TimeSpan totalProcessingTime;
    private long size;
    private int backupTransferTime;
    private int deltaSuccessfulObjects;
    private long deltaSize;

    [JsonProperty("account")]
    public string UserEmailAccount
    {
        get => userEmailAccount;
        private set => userEmailAccount = value;
    }

    [JsonProperty("action")]
    public string Action
    {
        get => action;
        private set => action = value;
    }

    /// <summary>
    /// Nullable, so an unset value stays null rather than false and is written as JSON null under
    /// default settings.
    /// </summary>
    [JsonProperty("partial")]
    public bool? Partial
    {
        get => partial;
        set => partial = value;
    }

    [JsonProperty("totalObjects")]
    public int TotalObjects
    {
        get => totalObjects;
        private set => totalObjects = value;
    }

    [JsonProperty("totalSkippedObjects")]
    public int TotalSkippedObjects
    {
        get => totalSkippedObjects;
        private set => totalSkippedObjects = value;
    }

    [JsonProperty("totalSuccessfulObjects")]
    public int TotalSuccessfulObjects
    {
        get => totalSuccessfulObjects;
        private set => totalSuccessfulObjects = value;
    }

    /// <summary>
    /// Derived from the stored counts, so 10 objects with 7 successful and 2 skipped give 1 failed;
    /// the result is not clamped, so 10, 9 and 2 give -1.
    /// </summary>
    [JsonProperty("totalFailedObjects")]
    public int TotalFailedObjects => TotalObjects - TotalSuccessfulObjects - TotalSkippedObjects;

    [JsonProperty("totalDirectories")]
    public int TotalDirectories
    {
        get => totalDirectories;
        private set => totalDirectories = value;
    }

    [JsonProperty("totalProcessedDirectories")]
    public int TotalProcessedDirectories
    {
        get => totalProcessedDirectories;
        private set => totalProcessedDirectories = value;
    }

    [JsonProperty("totalSkippedDirectories")]
    public int TotalSkippedDirectories
    {
        get => totalSkippedDirectories;
        private set => totalSkippedDirectories = value;
    }

    /// <summary>
    /// Kept out of the JSON; it reaches the output only through DurationInSeconds.
    /// </summary>
    [JsonIgnore]
    public TimeSpan TotalProcessingTime
    {
        get => totalProcessingTime;
        set => totalProcessingTime = value;
    }
    /// <summary>
    /// Rounds to two decimals and formats with the current culture, so 83.456 seconds becomes
    /// 83.46, or 83,46 under a comma-decimal culture.
    /// </summary>
    [JsonProperty("durationInSeconds")]
    public string DurationInSeconds =>  $"{Math.Round(TotalProcessingTime.TotalSeconds, 2)}";

    [JsonProperty("size")]
    public long Size
    {
        get => size;
        set => size = value;
    }

    [JsonProperty("backupTransferTime")]
    public int BackupTransferTime
    {
        get => backupTransferTime;
        set => backupTransferTime = value;
    }

    /// <summary>
    /// The delta counts are set only by the constructor and appear beside the totals in the output.
    /// </summary>
    [JsonProperty("deltaSuccessfulObjects")]
    public int DeltaSuccessfulObjects
    {
        get => deltaSuccessfulObjects;
        private set => deltaSuccessfulObjects = value;
    }

    [JsonProperty("deltaSize")]
    public long DeltaSize
    {
        get => deltaSize;
        private set => deltaSize = value;
    }
}
