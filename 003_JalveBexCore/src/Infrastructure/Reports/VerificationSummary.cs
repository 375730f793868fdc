/*
 * Holds init-only counts from a verification run, serialized to JSON under the names given in the
 * attributes.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.Reports;

public record VerificationSummary : ISummary
{
    [JsonProperty("account")]
    public int TotalObjects { get; init; }

    [JsonProperty("correct")]
    public int Correct { get; init; }

    [JsonProperty("fixed")]
    public int Fixed { get; init; }

    [JsonProperty("corrupted")]
    public int Corrupted { get; init; }

    [JsonProperty("failed")]
    public int Failed { get; init; }
}
