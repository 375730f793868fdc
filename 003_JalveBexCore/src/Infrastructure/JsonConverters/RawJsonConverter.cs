using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.JsonConverters;

/// <summary>
/// Writes a string that already holds JSON as it is, so it nests in the output instead of being
/// written as an escaped string; text that is not JSON is written as a plain string.
/// </summary>
public class RawJsonConverter : JsonConverter<string>
{
    public override void WriteJson(JsonWriter writer, string? value, JsonSerializer serializer)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            writer.WriteValue(value);
            return;
        }

        try
        {
            using var reader = new JsonTextReader(new StringReader(value));
            while (reader.Read())
            {
            }

            writer.WriteRawValue(value);
        }
        catch (JsonReaderException)
        {
            writer.WriteValue(value);
        }
    }

    public override bool CanRead => false;

    public override string? ReadJson(JsonReader reader, Type objectType, string? existingValue, bool hasExistingValue,
        JsonSerializer serializer) => throw new NotSupportedException();
}
