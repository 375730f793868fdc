/*
 * Object kinds ROOT, FILE and DIRECTORY; StringEnumConverter writes them to JSON as their names,
 * not as 0, 1 and 2.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.Enum;

[JsonConverter(typeof(StringEnumConverter))]
public enum ObjectType
{
    ROOT = 0,
    FILE,
    DIRECTORY
}
