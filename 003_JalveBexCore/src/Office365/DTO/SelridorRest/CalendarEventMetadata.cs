/*
 * Carries a calendar event's subject, start, end, type and optional series id under fixed
 * lowercase JSON keys.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

public class CalendarEventMetadata : IMetadata
{
    [JsonProperty("subject")] public string Subject { get; set; }

    [JsonProperty("start")] public long Start { get; set; }

    [JsonProperty("end")] public long End { get; set; }

    [JsonProperty("type")] public string Type { get; set; }

    /// <summary>
    /// SeriesMaterId is nullable and stays null when its key is missing from the JSON.
    /// </summary>
    [JsonProperty("seriesMaterId")] public string? SeriesMaterId { get; set; }
}
