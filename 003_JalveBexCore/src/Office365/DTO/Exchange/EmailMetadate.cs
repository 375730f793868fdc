/*
 * Carries one email's metadata for JSON with Newtonsoft.Json. Each property maps to the lowercase
 * key named in its JsonProperty attribute, so renaming a C# property leaves the JSON field names
 * unchanged.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class EmailMetadate
    {
        [JsonProperty(PropertyName = "attachments")]
        public List<AttachmentMetadate> Attachments { get; set; }

        [JsonProperty(PropertyName = "calendar")]
        public EmailCalendarMetadate Calendar { get; set; }

        [JsonProperty(PropertyName = "date")]
        public long Date { get; set; }

        [JsonProperty(PropertyName = "from")]
        public string From { get; set; }

        [JsonProperty(PropertyName = "subject")]
        public string Subject { get; set; }

        [JsonProperty(PropertyName = "to")]
        public List<string> To { get; set; }
    }
}
