// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>An Edm.TimeOfDay, written as <c>HH:mm:ss</c>.</summary>
    [JsonConverter(typeof(TimeOfDayConverter))]
    public class TimeOfDay
    {
        public TimeOfDay(int hour, int minute, int second)
        {
            DateTime = new DateTime(1, 1, 1, hour, minute, second);
        }

        internal TimeOfDay(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        internal DateTime DateTime { get; }

        public int Hour => DateTime.Hour;

        public int Minute => DateTime.Minute;

        public int Second => DateTime.Second;

        public override string ToString()
        {
            return DateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public class TimeOfDayConverter : JsonConverter<TimeOfDay>
    {
        public override TimeOfDay Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            var text = reader.GetString();
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
            {
                return new TimeOfDay(DateTime.MinValue.Add(time));
            }

            throw new JsonException($"Unable to read '{text}' as a TimeOfDay.");
        }

        public override void Write(Utf8JsonWriter writer, TimeOfDay value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
