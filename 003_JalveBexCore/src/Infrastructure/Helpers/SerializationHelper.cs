/*
 * Converts between objects and JSON streams. Deserializing uses Newtonsoft.Json: date-like values
 * are not parsed, embedded type names are honoured where needed, and two event-attachment
 * converters are added. Serializing an object uses Newtonsoft defaults, and serializing a
 * collection uses System.Text.Json with camelCase names. Each write returns a new MemoryStream,
 * rewound to the start, which the caller owns.
 */
using System.Text;
using System.Text.Json;
using JalveBex.Core.Infrastructure.JsonConverters;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class SerializationHelper
{
    private static readonly JsonSerializerOptions SerializerOptions = new ()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    
    public static TJsonObject? JsonStreamToObject<TJsonObject>(Stream jsonStream) where TJsonObject : class
    {
        TJsonObject? returnObject = null;

        if (jsonStream != null)
        {
            // Disposing this reader also disposes jsonStream, so the caller's stream is closed
            // afterwards.
            using var streamReader = new StreamReader(jsonStream);
            var serializer = new JsonSerializer();
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                serializer.DateParseHandling = DateParseHandling.None;  //shouldn't be converted upon OBJECT initialization, because we need to save source structure to compare
                serializer.TypeNameHandling = TypeNameHandling.Auto;    //should check with abstract object - Microsoft Graph API HEAAAAVYYY problem
                serializer.NullValueHandling = NullValueHandling.Ignore; //if in serialized object property is null, then in deserialized object it can't contain property with same name
                serializer.Converters.Add(new EventAttachmentCollectionConverter());
                serializer.Converters.Add(new EventAttachmentConverter());

                returnObject = serializer.Deserialize<TJsonObject>(jsonReader);
            }
        }

        // A null stream and a JSON null literal both end here, so the method never returns null
        // despite its nullable return type.
        if (returnObject is null)
            throw new InvalidOperationException($"Can't create object of type {typeof(TJsonObject)} from stream");
        return returnObject;
    }

    public static MemoryStream ObjectToJsonStream<SerializedObject>(SerializedObject objectToSerialize)
        where SerializedObject : class
    {
        ArgumentNullException.ThrowIfNull(objectToSerialize);

        var jsonDataMemoryStream = new MemoryStream();

        // leaveOpen keeps the MemoryStream usable after the writer is disposed, and the buffered
        // text is flushed before the stream is rewound.
        using (var streamWriter = new StreamWriter(jsonDataMemoryStream, Encoding.UTF8, 1024, leaveOpen: true))
        {
            var jsonSerializer = new JsonSerializer();
            jsonSerializer.Serialize(streamWriter, objectToSerialize, typeof(SerializedObject));

            streamWriter.Flush();
            jsonDataMemoryStream.Position = 0;

            return jsonDataMemoryStream;
        }
    }

    public static async Task<Stream> CollectionToJsonStream<T>(T collectionToSerialize, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(collectionToSerialize);
        var stream = new MemoryStream();
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, 
            collectionToSerialize, 
            SerializerOptions,
            token);
        
        // Rewound so that the caller reads from the first byte.
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }
}
