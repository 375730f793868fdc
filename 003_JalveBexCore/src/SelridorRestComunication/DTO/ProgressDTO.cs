/*
 * Describes a progress report as exchanged in JSON: ProgressDTO carries a numeric value and a type
 * string, and nests a ProgressDetails block of totals and counters. ProgressDetails is filled
 * through its constructor or by Json.NET, because its setters are private and only the
 * JsonProperty attributes let Json.NET write them.
 */
using JalveBex.Core.Office365.ViewModel;
using JalveBex.Core.ViewModel;
using Newtonsoft.Json;
using System;
using static JalveBex.Core.Office365.ViewModel.Office365ActivityViewModels;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ProgressDetails
    {
        /// <summary>
        /// Takes every counter at once. The size, object and directory totals may be null, while
        /// the skipped amounts and the per-object counts are always given as numbers.
        /// </summary>
        public ProgressDetails(long? totalSize, long totalSkippedSizes, long? totalObjects, long totalSkippedObjects, long? totalDirectories, int successfulObjects, int failedObjects, int processedDirectories)
        {
            TotalSize = totalSize;
            TotalSkippedSizes = totalSkippedSizes;
            TotalObjects = totalObjects;
            TotalSkippedObjects = totalSkippedObjects;
            TotalDirectories = totalDirectories;
            SuccessfulObjects = successfulObjects;
            FailedObjects = failedObjects;
            ProcessedDirectories = processedDirectories;
        }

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

        /// <summary>
        /// Serialized under totalSuccessfulObjects. The JsonProperty names here, not the C# names,
        /// set the keys, and the same holds for the two counters below.
        /// </summary>
        [JsonProperty("totalSuccessfulObjects")]

        public int SuccessfulObjects { get; private set; }

        [JsonProperty("totalFailedObjects")]
        public int FailedObjects { get; private set; }

        [JsonProperty("totalProcessedDirectories")]
        public int ProcessedDirectories { get; private set; }
    }

    public class ProgressDTO
    {
        [JsonProperty("value")]
        public long Value { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("details")]
        public ProgressDetails ProgressDetails { get; set; }
    }
}
