/*
 * Site record with its guid and its metadata kept as a raw string from the "metadata" key.
 */
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SiteSharePointResponse
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("metadata")]
        public string SiteMetadata { get; set; }
    }
}
