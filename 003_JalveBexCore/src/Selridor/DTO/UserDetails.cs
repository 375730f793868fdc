/*
 * Describes a user with email, guid, name, service record, deleted flag, creation date and
 * external source id.
 */
using System;
using Newtonsoft.Json;
using JalveBex.Core.Infrastructure.JsonConverters;

namespace JalveBex.Core.Selridor.DTO
{
    public class UserDetails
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
        /// dateCreated goes through UnixMilisecondsTimeConverter into a nullable DateTime, so a
        /// missing date can stay null.
        /// </summary>
        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(UnixMilisecondsTimeConverter))]
        public DateTime? CreateDate { get; set; }

        [JsonProperty("externalSourceId")]
        public string ExternalSourceId { get; set; }
    }
}
