/*
 * Stores a TimeSpan as a whole number of seconds for System.Text.Json. Writing truncates, so 90.7
 * seconds becomes 90. Reading needs a JSON integer within int range.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveBex.Core.Infrastructure.JsonConverters;

public class TimeSpanSecondConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        TimeSpan.FromSeconds(reader.GetInt32());

    public override void Write(
        Utf8JsonWriter writer,
        TimeSpan value,
        JsonSerializerOptions options) =>
        writer.WriteNumberValue((int)value.TotalSeconds);
}
