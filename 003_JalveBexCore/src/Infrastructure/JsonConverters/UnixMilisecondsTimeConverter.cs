/*
 * Converts DateTime to and from Unix epoch milliseconds for Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.JsonConverters;

public class UnixMilisecondsTimeConverter : JsonConverter
{     
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)   
    {     
        if (value is not DateTime dateTimeValue)
            throw new JsonSerializationException("Expected date object value.");

        // The offset comes from the DateTime's Kind: Utc uses zero, while Local and Unspecified
        // use the local zone. The same clock time can therefore produce different numbers.
        var dateTimeOffva = new DateTimeOffset(dateTimeValue);
        writer.WriteValue(dateTimeOffva.ToUnixTimeMilliseconds());     
    }
    
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {     
        // Newtonsoft reports JSON integers as long, so null, strings and floating values all end
        // up in this exception.
        if (reader.Value is not long unixMilliseconds)    
            throw new JsonSerializationException($"Cannot convert field '{reader.Path}' null value to '{objectType}'");

        var dateTimeOffva = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
        // The result is always UTC. For example, 1000 becomes 1970-01-01 00:00:01 UTC.
        return dateTimeOffva.UtcDateTime;
    }     
    
    public override bool CanConvert(Type objectType)     
    {         
        // Only DateTime is claimed, not DateTime?.
        return objectType == typeof(DateTime);     
    } 
}
