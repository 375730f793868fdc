/*
 * JSON.NET converter that nests a value under a configured key when writing and unwraps it when
 * reading. A blank or whitespace key turns wrapping off, so the value is written and read as a
 * plain object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalveBex.Core.Office365.Infrastructure.Converters
{
    public class WrapperKeyConverter<T> : JsonConverter<T>
    {
        private readonly string _keyName;

        public WrapperKeyConverter(string keyName)
        {
            _keyName = keyName;
        }

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            // With a blank key the value must serialize to a JSON object because of the cast, and
            // a null value writes nothing.
            if (!string.IsNullOrWhiteSpace(_keyName))
                new JObject { [_keyName] = JToken.FromObject(value) }.WriteTo(writer);
            else if (value != null)
                ((JObject)JToken.FromObject(value)).WriteTo(writer);
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            // With key data, an object holding data yields the inner value; if data is absent, the
            // whole object is deserialized instead. Either way parsing uses JsonConvert defaults,
            // not the supplied serializer.
            if (!string.IsNullOrWhiteSpace(_keyName) && jsonObject[_keyName] != null)
                return JsonConvert.DeserializeObject<T>(jsonObject[_keyName].ToString());
            return JsonConvert.DeserializeObject<T>(jsonObject.ToString());
        }
    }
}
