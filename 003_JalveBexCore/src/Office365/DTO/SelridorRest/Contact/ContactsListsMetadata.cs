/*
 * Describes a contact list by its display name and its members' addresses. It reuses
 * ContactEmailAddress under the email key, and the list is empty by default.
 */
using System.Collections.Generic;
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Contact;

public class ContactsListsMetadata : IMetadata
{
    [JsonProperty("displayName")]
    public string DisplayName { get; set; }
    
    [JsonProperty("email")]
    public List<ContactEmailAddress> EmailAddresses { get; set; } = [];
}
