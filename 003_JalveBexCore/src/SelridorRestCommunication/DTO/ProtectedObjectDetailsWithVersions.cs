/*
 * Maps the JSON description of a protected object, including its parent, its owning entity and its
 * version list, onto properties. Opt-in serialization means only the attributed properties are
 * read or written.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class ProtectedObjectDetailsWithVersions
	{
		/// <summary>
		/// Required.Always makes deserialization throw when guid is missing or null.
		/// </summary>
		[JsonProperty(PropertyName = "guid", Required = Required.Always)]
		public string Guid { get; set; }

		[JsonProperty("type")]
		public FileType Type { get; set; }

		[JsonProperty("hidden")]
		public bool Hidden { get; set; }

		[JsonProperty("deleted")]
		public bool Deleted { get; set; }

		/// <summary>
		/// The JSON name for this property is directory, not path.
		/// </summary>
		[JsonProperty("directory")]
		public string Path { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		[JsonProperty("parent")]
		public NameAndGuidListRecord Parent { get; set; }

		[JsonProperty("protectedEntity")]
		public NameAndGuidListRecord ProtectedEntity { get; set; }

		[JsonProperty("externalSourceId")]
		public string ExternalSourceId { get; set; }

		[JsonProperty("newExternalSourceId")]
		public string NewExternalSourceId { get; set; }

		[JsonProperty("lastVersionGuid")]
		public string LastVersionGuid { get; set; }

		/// <summary>
		/// This stays null when the JSON has no versions property.
		/// </summary>
		[JsonProperty("versions")]
		public List<ProtectedObjectVersionDetails> Versions { get; set; }
	}
}
