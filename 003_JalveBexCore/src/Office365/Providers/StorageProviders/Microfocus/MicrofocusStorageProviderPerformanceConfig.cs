/*
 * Optional tuning settings read from a JSON file, by default Dataprotector.json resolved against
 * the current directory. Load returns null when the file is missing; otherwise it deserializes the
 * file with case-insensitive property names.
 */
using JalveBex.Core.Infrastructure.JsonConverters;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

public class MicrofocusStorageProviderPerformanceConfig
{
    public const string Filename = "Dataprotector.json";

    public int MaxBatchItemsCount { get; set; }

    [JsonConverter(typeof(TimeSpanSecondConverter))]
    public TimeSpan IntervalTime { get; set; }

    public static MicrofocusStorageProviderPerformanceConfig? Load(string filename = Filename)
    {
        if (!File.Exists(filename))
        {
            return null;
        }
        var content = File.ReadAllText(filename);
        var jsonSerializerOptions = new JsonSerializerOptions
        {
           PropertyNameCaseInsensitive = true
        };
        // A literal JSON null also gives null, malformed JSON throws JsonException, and absent
        // properties keep zero values.
        return JsonSerializer.Deserialize<MicrofocusStorageProviderPerformanceConfig>(content, jsonSerializerOptions);
    }
}
