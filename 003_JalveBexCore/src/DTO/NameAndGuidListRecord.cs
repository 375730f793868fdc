/*
 * JSON guid-and-name pair whose equality compares both strings ordinally.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

[JsonObject(MemberSerialization.OptIn)]
public class NameAndGuidListRecord : IEquatable<NameAndGuidListRecord>
{
    [JsonProperty(PropertyName = "guid")]
    public required string Guid { get; set; }

    [JsonProperty(PropertyName = "name")]
    public required string Name { get; set; }

    public bool Equals(NameAndGuidListRecord other)
    {
        return other != null && Guid == other.Guid && Name == other.Name;
    }

    public override bool Equals(object obj) => Equals(obj as NameAndGuidListRecord);

    /// <summary>
    /// The hash uses Guid alone, falling back to Name only when Guid is null. Equal records still
    /// hash alike.
    /// </summary>
    public override int GetHashCode() => Guid?.GetHashCode() ?? Name?.GetHashCode() ?? 0;
}
