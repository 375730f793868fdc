/*
 * Defines the JSON shape of a contact. ContactEmailAddress pairs an address with a name, and
 * ContactMetadata holds a contact's names, photo, addresses, phones, work details and family
 * fields. Postal addresses and email entries use Graph's PhysicalAddress and EmailAddress types
 * rather than ContactEmailAddress. Most list properties start empty, while Categories and the
 * scalar fields start null.
 */
using System;
using System.Collections.Generic;
using JalveBex.Core.Infrastructure.Feature;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Contact
{
    public class ContactEmailAddress
    {
        /// <summary>
        /// The required modifier makes every object initializer set both members; the compiler
        /// checks this.
        /// </summary>
        [JsonProperty("address")]
        public required string Address { get; set; }
        
        [JsonProperty("name")]
        public required string Name { get; set; }
    }

    public class ContactMetadata : IMetadata
    {
        [JsonProperty("id")]
        public required string Id { get; set; }
        
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        
        [JsonProperty("nickname")]
        public string Nickname { get; set; }
        
        [JsonProperty("givenName")]
        public string GivenName { get; set; }
        
        [JsonProperty("middleName")]
        public string MiddleName { get; set; }
        
        [JsonProperty("surname")]
        public string Surname { get; set; }
        
        /// <summary>
        /// Stored under profile_photo, the one snake_case key here; the keys around it are
        /// camelCase.
        /// </summary>
        [JsonProperty("profile_photo")]
        public string ContactPhoto { get; set; }
        
        /// <summary>
        /// Has no initializer, so it is null unless set, unlike the other lists.
        /// </summary>
        [JsonProperty("categories")]
        public List<string> Categories { get; set; }
        
        /// <summary>
        /// Nullable, so a missing birthday stays null instead of taking DateTimeOffset's default
        /// value.
        /// </summary>
        [JsonProperty("birthday")]
        public DateTimeOffset? Birthday { get; set; }
        
        /// <summary>
        /// The plural property is written under the singular key email. The same key holds
        /// ContactEmailAddress entries in ContactsListsMetadata.
        /// </summary>
        [JsonProperty("email")]
        public List<EmailAddress> EmailAddresses { get; set; } = new ();
        
        [JsonProperty("businessAddress")]
        public PhysicalAddress BusinessAddress { get; set; }
        
        [JsonProperty("businessHomePage")]
        public string BusinessHomePage { get; set; }
        
        [JsonProperty("businessPhones")]
        public List<string> BusinessPhones { get; set; } = new ();
        
        [JsonProperty("companyName")]
        public string CompanyName { get; set; }
        
        [JsonProperty("department")]
        public string Department { get; set; }
        
        [JsonProperty("fileAs")]
        public string FileAs { get; set; }
        
        [JsonProperty("generation")]
        public string Generation { get; set; }
        
        [JsonProperty("homeAddress")]
        public PhysicalAddress HomeAddress { get; set; }
        
        [JsonProperty("homePhones")]
        public List<string> HomePhones { get; set; } = new ();
        
        [JsonProperty("imAddresses")]
        public List<string> ImAddresses { get; set; } = new ();
        
        [JsonProperty("initials")]
        public string Initials { get; set; }
        
        [JsonProperty("jobTitle")]
        public string JobTitle { get; set; }
        
        /// <summary>
        /// Kept as a plain string, not as a contact object.
        /// </summary>
        [JsonProperty("manager")]
        public string Manager { get; set; }
        
        [JsonProperty("mobilePhone")]
        public string MobilePhone { get; set; }
        
        [JsonProperty("officeLocation")]
        public string OfficeLocation { get; set; }
        
        [JsonProperty("otherAddress")]
        public PhysicalAddress OtherAddress { get; set; }
        
        [JsonProperty("profession")]
        public string Profession { get; set; }
        
        [JsonProperty("spouseName")]
        public string SpouseName { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("children")]
        public List<string> Children { get; set; } = new ();
    }
}
