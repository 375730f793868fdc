/*
 * Carries contact list entries under the JSON key items. Items has no initializer, so it is null
 * until set.
 */
using System.Collections.Generic;
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ContactListMetadata : IMetadata
    {
        [JsonProperty("items")]
        public List<ContactListItem> Items { get; set; }
    }
}
