using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    /// DataContract without any DataMember marks nothing for DataContractSerializer; Newtonsoft
    /// still uses the JsonProperty names.
    /// </summary>
    [DataContract]
    public class TallatixUserListRecordForDevice : IEquatable<TallatixUserListRecordForDevice>
    {
        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        /// <summary>
        /// A missing first name gives a leading space, e.g. null + " " + "Smith" is " Smith".
        /// </summary>
        [JsonIgnore]
        public string DisplayName => FirstName + " " + LastName;

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("photoMD5")]
        public string PhotoMD5 { get; set; }

        /// <summary>
        /// Id is not being used, since the users are downloaded with the -includeDeleted flag , so they will change id
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(TallatixUserListRecordForDevice other)
        {
            // Equals is overridden without GetHashCode, so hashed collections still compare by
            // reference.
            if (other == null)
            {
                return false;
            }

            return FirstName == other.FirstName &&
                   LastName == other.LastName &&
                   Guid == other.Guid;
        }
    }
}
