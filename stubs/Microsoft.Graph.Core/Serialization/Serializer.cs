// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// System.Text.Json serializer for Graph bodies. Graph model classes carry their own converters
    /// (<see cref="DerivedTypeConverter{T}"/>, <see cref="InterfaceConverter{T}"/>, ...); by default
    /// property names without an explicit name are camel-cased and read case-insensitively, null
    /// values are left out when writing, enums are written as camel-cased strings, and text is
    /// not HTML-escaped.
    /// </summary>
    public class Serializer : ISerializer
    {
        internal static readonly JsonSerializerOptions DefaultOptions = CreateDefaultOptions();

        private readonly JsonSerializerOptions jsonSerializerOptions;

        public Serializer()
            : this(DefaultOptions)
        {
        }

        public Serializer(JsonSerializerOptions jsonSerializerOptions)
        {
            this.jsonSerializerOptions = jsonSerializerOptions ?? DefaultOptions;
        }

        public T DeserializeObject<T>(Stream stream)
        {
            if (stream == null || (stream.CanSeek && stream.Length - stream.Position == 0))
            {
                return default;
            }

            return JsonSerializer.Deserialize<T>(stream, jsonSerializerOptions);
        }

        public T DeserializeObject<T>(string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return default;
            }

            return JsonSerializer.Deserialize<T>(inputString, jsonSerializerOptions);
        }

        public string SerializeObject(object serializeableObject)
        {
            if (serializeableObject == null)
            {
                return null;
            }

            return JsonSerializer.Serialize(serializeableObject, serializeableObject.GetType(), jsonSerializerOptions);
        }

        internal static JsonSerializerOptions CreateDefaultOptions()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                // Bodies go to the service, not into HTML: keep ' + < > & and non-ASCII text as they are.
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            options.MakeReadOnly(populateMissingResolver: true);
            return options;
        }
    }
}
