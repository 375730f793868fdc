/*
 * JSON record of a user as listed for the agent, with a service record, a deleted flag and an
 * external source id.
 */
using Newtonsoft.Json;
using System;
using JalveBex.Core.Infrastructure.JsonConverters;

namespace JalveBex.Core.Selridor.DTO
{
    public class TallatixUserListRecordForAgent
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("service")]
        public ServiceListRecord Service { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
        /// <summary>
        /// UnixMilisecondsTimeConverter turns dateCreated into a DateTime instead of the default
        /// date handling.
        /// </summary>
        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(UnixMilisecondsTimeConverter))]
        public DateTime CreateDate { get; set; }
        [JsonProperty("externalSourceId")]
        public string ExternalSourceId { get; set; }
    }
}
