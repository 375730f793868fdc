/*
 * User record for a device, with name parts, guid, role and photo hash, compared by name and guid.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [DataContract]
    public class TallatixUserListRecordForDevice : IEquatable<TallatixUserListRecordForDevice>
    {
        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        /// <summary>
        /// Example: "First" and "Last" give "First Last"; a null part counts as empty, so a missing
        /// first name gives " Last".
        /// </summary>
        [JsonIgnore]
        public string DisplayName { get { return FirstName + " " + LastName; } }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("photoMD5")]
        public string PhotoMD5 { get; set; }

        /// <summary>
        /// CompanyRole and PhotoMD5 take no part in equality.
        /// </summary>
        public bool Equals(TallatixUserListRecordForDevice other)
        {
            return FirstName == other.FirstName && LastName == other.LastName && Guid == other.Guid;
        }
    }
}
