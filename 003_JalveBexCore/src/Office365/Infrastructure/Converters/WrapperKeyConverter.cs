/*
 * A Newtonsoft converter that wraps values under a key name when writing and unwraps them when
 * reading. A blank key disables wrapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace JalveBex.Core.Office365.Infrastructure.Converters;

public class WrapperKeyConverter<T> : JsonConverter<T>
{
    private readonly string _keyName;

    public WrapperKeyConverter(string keyName)
    {
        _keyName = keyName;
    }

    public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
    {
        if (!string.IsNullOrWhiteSpace(_keyName))
        {
            // For example, key "data" and value {a:1} write {"data":{"a":1}}.
            var i = new JObject { [_keyName] = JToken.FromObject(value!) };
            i.WriteTo(writer);
        }
        else if (value is not null)
        {
            // The cast requires the value to serialize as a JSON object; a null value writes
            // nothing.
            var o = (JObject)JToken.FromObject(value);
            o.WriteTo(writer);
        }
    }

    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        var obj = JObject.Load(reader);

        // Reading falls back to the whole object when the key is absent, so both wrapped and plain
        // input are accepted.
        return !string.IsNullOrWhiteSpace(_keyName) && obj[_keyName] != null
            ? JsonConvert.DeserializeObject<T>(obj[_keyName]!.ToString())
            : JsonConvert.DeserializeObject<T>(obj.ToString());
    }
}
