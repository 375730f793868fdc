/*
 * Task settings that add a service feature record and a feature container guid, with only the
 * JsonProperty-marked members serialized under opt-in. The constructor starts OptionalProperties
 * as an empty dictionary rather than null.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MicrosoftTaskSettingsDTO : TaskSettingsDTO
    {
        public MicrosoftTaskSettingsDTO() => OptionalProperties = new Dictionary<string, string>();
        [JsonProperty(PropertyName = "serviceFeature")]
        public NameAndGuidListRecord ServiceFeature { get; set; }
        [JsonProperty(PropertyName = "featureContainerGuid")]
        public string FeatureContainerGuid { get; set; }
    }
}
