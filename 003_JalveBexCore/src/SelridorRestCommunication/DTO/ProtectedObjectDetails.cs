/*
 * Represents one protected file or directory read from JSON, with its location, owner, device,
 * tags, last version and version list. ToElement turns it into an Element, taking hash, size and
 * times from LastVersion when one is present, and DeepCopy builds a second instance from the
 * current property values. With opt-in serialization only the JsonProperty members take part, and
 * keys marked Always must be present and non-null or deserialization fails.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectDetails
    {
        /// <summary>
        /// Raw stored name; the Name getter rewrites it on every read.
        /// </summary>
        private string _name;
        /// <summary>
        /// Name is copied through its getter, so the copy's stored name already has %2F turned into
        /// a slash.
        /// </summary>
        public ProtectedObjectDetails DeepCopy()
        {
            var other = new ProtectedObjectDetails();
            other.ContactAccountType = ContactAccountType;
            other.ContainerId = ContainerId;
            other.Deleted = Deleted;
            other.Device = Device;
            other.Path = Path;
            other.ExternalSourceId = ExternalSourceId;
            other.Guid = Guid;
            other.Hidden = Hidden;
            other.LastVersion = LastVersion;
            other.Name = Name;
            other.Parent = Parent;
            other.SentReceivedTime = SentReceivedTime;
            other.Share = Share;
            other.Tags = Tags;
            other.Type = Type;
            other.User = User;
            other.Versions = Versions;
            return other;
        }

        /// <summary>
        /// The URL becomes res/, then the lowercase name of elementType, then the encoded path and
        /// name, followed by a history parameter holding the creation time.
        /// </summary>
        public Element ToElement(FileType elementType)
        {
            var element = new Element();
            element.Rel = Type;
            element.DisplayName = Name;
            element.Name = Name;
            element.Path = Path;
            if (LastVersion != null)
            {
                element.HashCode = LastVersion.HashCode;
                element.ElementSize = LastVersion.FileSize;
                // Element times are Unix seconds, as the else branch shows, so version dates are
                // divided by 1000; integer division drops the remainder, e.g. 5999 gives 5.
                element.LastWriteTime = LastVersion.LastWriteDate / 1000;
                element.CreationTime = LastVersion.CreationDate / 1000;
                element.VersionGuid = LastVersion.Guid;
            }
            else
            {
                // With no last version the element gets a fixed hash, zero size, a dot-prefixed
                // name and the current UTC time as both dates.
                element.HashCode = "d41d8cd98f00b204e9800998ecf8427e";
                element.ElementSize = 0;
                element.Name = "." + element.Name;
                element.LastWriteTime = new System.DateTimeOffset(System.DateTime.UtcNow).ToUnixTimeSeconds();
                element.CreationTime = new System.DateTimeOffset(System.DateTime.UtcNow).ToUnixTimeSeconds();
                element.VersionGuid = null;
            }
            element.Guid = Guid;
            element.SentReceivedTime = SentReceivedTime;
            // Built after the branch so it uses the final name, including any dot prefix; path and
            // name are joined with a slash and encoded together.
            element.Url =
                "res/" + elementType.ToString("G").ToLower() +
                StringsUtils.RawUrlEncode(
                    element.Path + "/" + element.Name);
            var urlBuilder = new UrlBuilder(element.Url);
            // CreationTime is already set in both branches, so the parameter always has a value.
            urlBuilder.AddParam(QueryStringKey.history, element.CreationTime.ToString());
            element.Url = urlBuilder.Build();
            element.ExternalSourceId = ExternalSourceId;
            return element;
        }

        [JsonProperty(PropertyName = "contactAccountType")]
        public string ContactAccountType { get; set; }
        [JsonProperty(PropertyName = "containerId")]
        public string ContainerId { get; set; }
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
            // Replaces only the exact text %2F, e.g. a%2Fb reads as a/b while %2f stays unchanged;
            // the stored value must be set before it is read.
            get
            {
                return _name.Replace("%2F", "/");
            }
            set
            {
                _name = value;
            }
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
        public FileType Type { get; set; }
        [JsonProperty(PropertyName = "user")]
        public NameAndGuidListRecord User { get; set; }
        [JsonProperty(PropertyName = "versions")]
        public List<ProtectedObjectVersionListRecord> Versions { get; set; }
    }
}
