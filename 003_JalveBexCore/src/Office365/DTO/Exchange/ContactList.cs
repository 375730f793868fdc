/*
 * Holds a contact list with its audit fields and its member entries. Each ContactListItem carries
 * a name and an email under lowercase JSON keys.
 */
using System;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ContactList
    {
        public ContactList(string id, string displayName, string description, bool isUnmodified,
            DateTime dateTimeCreated, string lastModifiedName, DateTime lastModifiedTime, List<ContactListItem> contacts)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            IsUnmodified = isUnmodified;
            DateTimeCreated = dateTimeCreated;
            LastModifiedName = lastModifiedName;
            LastModifiedTime = lastModifiedTime;
            // A null argument leaves the initializer's empty list in place, so Contacts is not
            // null right after construction. For example, passing null for contacts gives
            // Contacts.Count == 0.
            if (contacts != null)
            {
                Contacts = contacts;
            }
        }

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsUnmodified { get; set; }
        public DateTime DateTimeCreated { get; set; }
        public string LastModifiedName { get; set; }
        public DateTime LastModifiedTime { get; set; }

        /// <summary>
        /// Only this member names an explicit JSON key. The other properties use their C# names as
        /// keys.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "contacts")]
        public List<ContactListItem> Contacts { get; set; } = new ();
    }

    public class ContactListItem
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
    }
}
