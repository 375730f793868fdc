/*
 * Office task settings plus the task's user; the "user" key must appear in the JSON but may be
 * null.
 */
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UserTaskSettingsDTO : OfficeTaskSettingsDTO
    {
        [JsonProperty(PropertyName = "user", Required = Required.AllowNull)]
        public TallatixUserListRecordForAgentTask? User { get; set; }
    }
}
