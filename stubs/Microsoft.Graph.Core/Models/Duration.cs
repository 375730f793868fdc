// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace Microsoft.Graph
{
    /// <summary>An Edm.Duration, written in ISO 8601 form (e.g. <c>PT1H30M</c>).</summary>
    [JsonConverter(typeof(DurationConverter))]
    public class Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public Duration(string duration)
        {
            TimeSpan = XmlConvert.ToTimeSpan(duration);
        }

        public TimeSpan TimeSpan { get; set; }

        public override string ToString()
        {
            return XmlConvert.ToString(TimeSpan);
        }
    }

    public class DurationConverter : JsonConverter<Duration>
    {
        public override Duration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            var text = reader.GetString();
            try
            {
                return new Duration(text);
            }
            catch (FormatException exception)
            {
                throw new JsonException($"Unable to read '{text}' as a Duration.", exception);
            }
        }

        public override void Write(Utf8JsonWriter writer, Duration value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
