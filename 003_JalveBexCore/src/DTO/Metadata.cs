using JalveBex.Core.Infrastructure.JsonConverters;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// MetaData is a string that contains the metadata of an object.
/// </summary>
[JsonConverter(typeof(MetadataConverter))]
public class Metadata
{
    /// <summary>
    /// Serialized through MetadataConverter, not as an object with a Value property.
    /// </summary>
    public string Value { get; set; }
}
