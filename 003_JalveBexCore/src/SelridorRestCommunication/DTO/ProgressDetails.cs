/*
 * Holds the counters of a progress report read from JSON: totals, skipped amounts, successful and
 * failed objects, processed directories and current deltas. Values are set once, either through
 * the constructor or by the JSON serializer through the attributed private setters; nothing else
 * can change them afterwards.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ProgressDetails
    {
        /// <summary>
        /// The three totals are nullable, so a report may leave them absent, while the skipped
        /// totals default to zero.
        /// </summary>
        [JsonProperty("totalSize")]
        public long? TotalSize { get; private set; }
        [JsonProperty("totalSkippedSizes")]
        public long TotalSkippedSizes { get; private set; }
        [JsonProperty("totalObjects")]
        public long? TotalObjects { get; private set; }
        [JsonProperty("totalSkippedObjects")]
        public long TotalSkippedObjects { get; private set; }
        [JsonProperty("totalDirectories")]
        public long? TotalDirectories { get; private set; }
        [JsonProperty("totalSuccessfulObjects")]
        public int SuccessfulObjects { get; private set; }
        [JsonProperty("totalFailedObjects")]
        public int FailedObjects { get; private set; }
        [JsonProperty("totalProcessedDirectories")]
        public int ProcessedDirectories { get; private set; }
        /// <summary>
        /// The JSON name currentSize differs from the property name DeltaSize; renaming either side
        /// breaks the mapping.
        /// </summary>
        [JsonProperty("currentSize")]
        public long DeltaSize { get; private set; }
        [JsonProperty("currentSuccessfulObjects")]
        public long DeltaSuccessfulObjects { get; private set; }

        /// <summary>
        /// deltaSuccessfulObjects is an int widened into the long DeltaSuccessfulObjects, so values
        /// above int range cannot pass through this constructor.
        /// </summary>
        public ProgressDetails(long? totalSize, long totalSkippedSizes, long? totalObjects, 
            long totalSkippedObjects, long? totalDirectories, int successfulObjects, int failedObjects,
            int processedDirectories, long deltaSize, int deltaSuccessfulObjects)
        {
            TotalSize = totalSize;
            TotalSkippedSizes = totalSkippedSizes;
            TotalObjects = totalObjects;
            TotalSkippedObjects = totalSkippedObjects;
            TotalDirectories = totalDirectories;
            SuccessfulObjects = successfulObjects;
            FailedObjects = failedObjects;
            ProcessedDirectories = processedDirectories;
            DeltaSize = deltaSize;
            DeltaSuccessfulObjects = deltaSuccessfulObjects;
        }
    }
}
