/*
 * Task settings for Office features, serialised with Newtonsoft.Json in opt-in mode, so members
 * without a JsonProperty attribute are skipped. It adds a service feature record and a feature
 * container guid to the base settings.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using TaskSettingsDTO = JalveBex.Core.DTO.TaskSettingsDTO;

namespace JalveBex.Core.Office365.DTO
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class OfficeTaskSettingsDTO : TaskSettingsDTO
    {
        public OfficeTaskSettingsDTO()
        {
            // OptionalProperties starts as an empty dictionary, so callers can add entries without
            // a null check.
            OptionalProperties = new Dictionary<string, string>();
        }

        [JsonProperty(PropertyName = "serviceFeature")]
        public NameAndGuidListRecord ServiceFeature { get; set; }

        [JsonProperty(PropertyName = "featureContainerGuid")]
        public string FeatureContainerGuid { get; set; }
    }
}
