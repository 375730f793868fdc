/*
 * Lists a user for an agent with email, guid, name, a deleted flag, and the full ServiceListRecord
 * of its service rather than a name-and-guid pair.
 */
namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class TallatixUserListRecordForAgent
    {
        [Newtonsoft.Json.JsonProperty("email")]
        public string Email { get; set; }

        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("service")]
        public ServiceListRecord Service { get; set; }

        [Newtonsoft.Json.JsonProperty("deleted")]
        public bool Deleted { get; set; }
    }
}
