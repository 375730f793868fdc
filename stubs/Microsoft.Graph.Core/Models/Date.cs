// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>An Edm.Date (a calendar date without time), written as <c>yyyy-MM-dd</c>.</summary>
    [JsonConverter(typeof(DateConverter))]
    public class Date
    {
        public Date(int year, int month, int day)
            : this(new DateTime(year, month, day))
        {
        }

        internal Date(DateTime dateTime)
        {
            DateTime = dateTime.Date;
        }

        internal DateTime DateTime { get; }

        public int Year => DateTime.Year;

        public int Month => DateTime.Month;

        public int Day => DateTime.Day;

        public override string ToString()
        {
            return DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public class DateConverter : JsonConverter<Date>
    {
        public override Date Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            var text = reader.GetString();
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
            {
                return new Date(exact);
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return new Date(parsed);
            }

            throw new JsonException($"Unable to read '{text}' as a Date.");
        }

        public override void Write(Utf8JsonWriter writer, Date value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
