/*
 * Carries one protected object exchanged as JSON, with a LastVersion record and a Versions list,
 * and converts it into an Element through ToElement. ToElement copies size, hash, times and
 * version guid from LastVersion when that record exists, and otherwise fills in placeholders. It
 * then builds a resource URL from the type, directory and name. DeepCopy builds a second instance
 * from the same property values.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Helpers;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestComunication.Converter;
using JalveBex.Core.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectDetails
    {
        /// <summary>
        /// Holds the name as received. It must be non-null before Name is read, because the getter
        /// calls Replace on it.
        /// </summary>
        private string _name;

        /// <summary>
        /// Assigns the properties into a new instance, so Tags, Versions, LastVersion and the
        /// nested records are shared with the source. NewExternalSourceId is not assigned and stays
        /// null in the copy.
        /// </summary>
        public ProtectedObjectDetails DeepCopy()
        {
            return new ProtectedObjectDetails()
            {
                ContactAccountType = ContactAccountType,
                ContainerId = ContainerId,
                Deleted = Deleted,
                Device = Device,
                Path = Path,
                ExternalSourceId = ExternalSourceId,
                Guid = Guid,
                Hidden = Hidden,
                LastVersion = LastVersion,
                Name = Name,
                Parent = Parent,
                SentReceivedTime = SentReceivedTime,
                Share = Share,
                Tags = Tags,
                Type = Type,
                User = User,
                Versions = Versions
            };
        }

        /// <summary>
        /// Maps this object onto an Element. Rel takes the object's own Type, while the URL uses
        /// the elementType argument.
        /// </summary>
        public Element ToElement(Enum.FileType elementType)
        {
            Element element = new Element
            {
                Rel = Type,
                DisplayName = Name,
                Name = Name,
                Path = Path,
            };

            if (LastVersion != null)
            {
                element.HashCode = LastVersion.HashCode;
                element.ElementSize = LastVersion.FileSize;
                // Integer division by 1000 turns the millisecond stamps into the seconds used in
                // the else branch. For example, 1500 becomes 1.
                element.LastWriteTime = LastVersion.LastWriteDate / 1000;
                element.CreationTime = LastVersion.CreationDate / 1000;
                element.VersionGuid = LastVersion.Guid;
            }
            // File (.emptyFolder) is in deleted folder, it is neccessary to display something
            else
            {
                element.HashCode = "d41d8cd98f00b204e9800998ecf8427e"; // MD5 hash for an empty file
                element.ElementSize = 0;
                // The dot prefix also reaches the URL, because the URL below is built from
                // element.Name after this point.
                element.Name = "." + element.Name;
                element.LastWriteTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                element.CreationTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                element.VersionGuid = null;
            }

            element.Guid = Guid;
            element.SentReceivedTime = SentReceivedTime;
            // The URL is res/ followed by the lower-cased name of elementType and then the encoded
            // path and name joined by a slash. For Path /docs and Name a.txt, the encoded part is
            // built from /docs/a.txt.
            element.Url = "res/" + elementType.ToString().ToLower() + StringsUtils.RawUrlEncode(element.Path + "/" + element.Name);
            UrlBuilder urlBuilder = new UrlBuilder(element.Url);
            // Appends CreationTime as the history query value, so the branch above must have set
            // it first.
            urlBuilder.AddParam(QueryStringKey.history, element.CreationTime.ToString());
            element.Url = urlBuilder.Build();
            element.ExternalSourceId = ExternalSourceId;

            return element;
        }

        [JsonProperty(PropertyName = "contactAccountType")]
        public string ContactAccountType { get; set; }

        [JsonProperty(PropertyName = "containerId")]
        public string ContainerId { get; set; }

        /// <summary>
        /// With Required.Always, Json.NET rejects input where this key is missing. The guid,
        /// hidden, name, directory and type keys are required in the same way.
        /// </summary>
        [JsonProperty(PropertyName = "deleted", Required = Required.Always)]
        public bool Deleted { get; set; }

        [JsonProperty(PropertyName = "device")]
        public NameAndGuidListRecord Device { get; set; }

        [JsonProperty(PropertyName = "externalSourceId")]
        public string ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "newExternalSourceId")]
        public string NewExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; set; }

        [JsonProperty(PropertyName = "hidden", Required = Required.Always)]
        public bool Hidden { get; set; }

        [JsonProperty(PropertyName = "lastVersion")]
        public ProtectedObjectVersionDetails LastVersion { get; set; }

        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name
        {
            // Decodes on every read: a%2Fb reads as a/b. The match is case-sensitive, so %2f is
            // left unchanged.
            get => _name.Replace("%2F", "/");
            set => _name = value;
        }

        [JsonProperty(PropertyName = "parent")]
        public NameAndGuidListRecord Parent { get; set; }

        [JsonProperty(PropertyName = "directory", Required = Required.Always)]
        public string Path { get; set; }

        [JsonProperty(PropertyName = "sentReceivedTime")]
        public long? SentReceivedTime { get; set; }

        [JsonProperty(PropertyName = "share")]
        public NameAndGuidListRecord Share { get; set; }

        [JsonProperty(PropertyName = "tags")]
        public List<NameAndGuidListRecord> Tags { get; set; }

        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public Enum.FileType Type { get; set; }
        
        [JsonProperty(PropertyName = "user")]
        public NameAndGuidListRecord User { get; set; }

        [JsonProperty(PropertyName = "versions")]
        public List<ProtectedObjectVersionListRecord> Versions { get; set; }
    }
}
