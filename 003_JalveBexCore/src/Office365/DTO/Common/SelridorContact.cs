/*
 * Carries a contact as a Newtonsoft JSON object and converts it back into a Graph Contact.
 * ToContact copies scalar fields in its initializer, then runs the ConvertBack helpers for work,
 * email, phones and postal addresses, and reads optional extras from AdditionalData only when that
 * dictionary has entries. Phones and postal addresses are flat lists tagged with a Type of "home",
 * "mobile", "business" or "other", and the Set helpers write the same tags that the ConvertBack
 * filters select on. ToStream serializes the object as indented JSON into a new MemoryStream that
 * is rewound for reading.
 */
using System.Text.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveBex.Core.Infrastructure.Extensions;

namespace JalveBex.Core.Office365.DTO.Common;

[JsonObject(MemberSerialization.OptIn)]
public class SelridorContact
{
    /// <summary>
    /// JSON names of the top-level properties, some also used as keys inside AdditionalData.
    /// FirstNameField and GivenNameField hold the same string, as do LastNameField and
    /// SurnameField. The first of each pair names a top-level property, and the second is an
    /// AdditionalData key for a Yomi field. AdditionalData serializes as its own nested object, so
    /// those keys sit apart from the top-level names.
    /// </summary>
    public const string AdditionalDataField = "additionalData";
    public const string BirthdayField = "birthday";
    public const string CategoriesField = "categories";
    public const string ChildrenField = "children";
    public const string CreatedDateTimeField = "createdDateTime";
    public const string DisplayNameField = "displayName";
    public const string EmailAddressesField = "emailAddresses";
    public const string FileAsField = "fileAs";
    public const string FirstNameField = "givenName";
    public const string GenerationField = "generation";
    public const string IdField = "id";
    public const string ImAddressesField = "imAddresses";
    public const string InitialsField = "initials";
    public const string LastModifiedDateTimeField = "lastModifiedDateTime";
    public const string LastNameField = "surname";
    public const string MiddleNameField = "middleName";
    public const string NickNameField = "nickName";
    public const string ParentFolderIdField = "parentFolderId";
    public const string PersonalNotesField = "personalNotes";
    public const string PhonesField = "phones";
    public const string PictureField = "picture";
    public const string PostalAddressesField = "postalAddresses";
    public const string SpouseNameField = "spouseName";
    public const string TitleField = "title";
    public const string WebsitesField = "websites";
    public const string WorksField = "works";
    public const string CompanyNameField = "companyName";
    public const string GivenNameField = "givenName";
    public const string SurnameField = "surname";

    /// <summary>
    /// Holds extra Graph contact fields by key. ToContact reads categories, children, generation,
    /// imAddresses, spouseName, the three Yomi names, fileAs and nickName back from it.
    /// </summary>
    [JsonProperty(PropertyName = AdditionalDataField)] public Dictionary<string, object> AdditionalData { get; set; } = new();

    [JsonProperty(PropertyName = BirthdayField)]
    public DateTime? Birthday { get; set; }

    [JsonProperty(PropertyName = CreatedDateTimeField)]
    public DateTime CreatedDateTime { get; set; }

    /// <summary>
    /// The C# required modifier applies only to object initializers, and the JSON attribute does
    /// not make this mandatory, so deserialized input may leave it null; ToContact maps null to an
    /// empty string.
    /// </summary>
    [JsonProperty(PropertyName = DisplayNameField)]
    public required string DisplayName { get; set; }

    [JsonProperty(PropertyName = EmailAddressesField)]
    public List<EmailAddress> EmailAddresses { get; set; } = new();

    [JsonProperty(PropertyName = FirstNameField)]
    public string? FirstName { get; set; }

    /// <summary>
    /// Required.Always makes Newtonsoft throw during deserialization when "id" is missing or null.
    /// </summary>
    [JsonProperty(PropertyName = IdField, Required = Required.Always)]
    public required string Id { get; set; }

    [JsonProperty(PropertyName = LastModifiedDateTimeField)]
    public DateTime LastModifiedDateTime { get; set; }

    [JsonProperty(PropertyName = LastNameField)]
    public string? LastName { get; set; }

    [JsonProperty(PropertyName = MiddleNameField)]
    public string? MiddleName { get; set; }

    [JsonProperty(PropertyName = ParentFolderIdField, Required = Required.Always)]
    public required string ParentFolderId { get; set; }

    [JsonProperty(PropertyName = PersonalNotesField)]
    public string? PersonalNotes { get; set; }

    [JsonProperty(PropertyName = PhonesField)]
    public List<Phone> Phones { get; set; } = new();

    [JsonProperty(PropertyName = PictureField)]
    public string? Picture { get; set; }

    [JsonProperty(PropertyName = PostalAddressesField)]
    public List<PostalAddress> PostalAddresses { get; set; } = new();

    [JsonProperty(PropertyName = TitleField)]
    public string? Title { get; set; }

    [JsonProperty(PropertyName = CompanyNameField)]
    public string? CompanyName { get; set; }

    [JsonProperty(PropertyName = WorksField)]
    public Work? Work { get; set; }

    public Microsoft.Graph.Contact ToContact()
    {
        // Nullable strings become empty strings instead of null, while Birthday stays nullable.
        var contact = new Microsoft.Graph.Contact()
        {
            Id = this.Id,
            CreatedDateTime = this.CreatedDateTime,
            LastModifiedDateTime = this.LastModifiedDateTime,
            ParentFolderId = this.ParentFolderId,
            Birthday = this.Birthday,
            DisplayName = this.DisplayName ?? string.Empty,
            GivenName = this.FirstName ?? string.Empty,
            MiddleName = this.MiddleName ?? string.Empty,
            Surname = this.LastName ?? string.Empty,
            Title = this.Title ?? string.Empty,
            PersonalNotes = this.PersonalNotes ?? string.Empty,
            CompanyName = this.CompanyName ?? string.Empty,
            Extensions = new Microsoft.Graph.ContactExtensionsCollectionPage()
        };

        // ConvertBackWork runs after the initializer and overwrites CompanyName, so
        // Work.CompanyName replaces the top-level CompanyName, and the result is an empty string
        // when Work is null.
        this.ConvertBackWork(contact);
        this.ConvertBackEmailAddresses(contact);
        this.ConvertBackPhones(contact);
        this.ConvertBackPostalAddresses(contact);
        // With an empty dictionary, every Graph field backed by AdditionalData keeps its default.
        if (this.AdditionalData.Any())
        {
            this.ConvertBackAdditionalData(contact);
        }

        return contact;
    }

    /// <summary>
    /// Returns a new stream that the caller owns, positioned at 0 and holding the indented JSON
    /// text.
    /// </summary>
    public MemoryStream ToStream()
    {
        var stream = new MemoryStream();
        // The writer is not disposed, because disposing a StreamWriter also closes the
        // MemoryStream it wraps.
        var w = new StreamWriter(stream);
        var text = JsonConvert.SerializeObject(this, Formatting.Indented);

        w.Write(text);
        // Flush pushes the buffered text into the MemoryStream; without it the stream could be
        // empty or partly filled.
        w.Flush();

        // The write leaves the position at the end, so rewinding lets the caller read from the
        // first byte.
        stream.Position = 0;
        return stream;
    }

    #region Private Methods

    /// <summary>
    /// Returns the value itself when it is already a List&lt;string&gt;, converts a JArray token to
    /// a list, and returns null for anything else, such as a plain string or null.
    /// </summary>
    private static List<string>? ToStringList(object? value)
    {
        return value as List<string> ?? (value is Newtonsoft.Json.Linq.JArray array ? array.ToObject<List<string>>() : null);
    }

    /// <summary>
    /// Each key is optional and only present keys touch the contact. The "as string" casts keep
    /// string values and give null for any other runtime type.
    /// </summary>
    private void ConvertBackAdditionalData(Microsoft.Graph.Contact contact)
    {
        if (this.AdditionalData.ContainsKey(CategoriesField))
        {
            // The value's text form, with leading and trailing braces trimmed, is parsed as a JSON
            // string array. A JArray holding "a" and "b" prints as an array literal and yields a
            // two-item list.
            var resource = this.AdditionalData[CategoriesField]?.ToString()?.TrimStart('{').TrimEnd('}') ?? string.Empty;
            contact.Categories = JsonConvert.DeserializeObject<List<string>>(resource);
        }

        if (this.AdditionalData.ContainsKey(ChildrenField))
        {
            // After a JSON round trip these values are usually JSON tokens rather than List or
            // string; array tokens are converted to lists, while other casts give null and clear the field.
            contact.Children = ToStringList(this.AdditionalData[ChildrenField]);
        }

        if (this.AdditionalData.ContainsKey(GenerationField))
        {
            contact.Generation = this.AdditionalData[GenerationField] as string;
        }

        if (this.AdditionalData.ContainsKey(ImAddressesField))
        {
            contact.ImAddresses = ToStringList(this.AdditionalData[ImAddressesField]);
        }

        if (this.AdditionalData.ContainsKey(SpouseNameField))
        {
            contact.SpouseName = this.AdditionalData[SpouseNameField] as string;
        }

        // These three keys share their strings with top-level property names, but here they feed
        // the Yomi fields, not CompanyName, GivenName or Surname.
        if (this.AdditionalData.ContainsKey(CompanyNameField))
        {
            contact.YomiCompanyName = this.AdditionalData[CompanyNameField] as string;
        }

        if (this.AdditionalData.ContainsKey(GivenNameField))
        {
            contact.YomiGivenName = this.AdditionalData[GivenNameField] as string;
        }

        if (this.AdditionalData.ContainsKey(SurnameField))
        {
            contact.YomiSurname = this.AdditionalData[SurnameField] as string;
        }

        if (this.AdditionalData.ContainsKey(FileAsField))
        {
            contact.FileAs = this.AdditionalData[FileAsField] as string;
        }

        if (this.AdditionalData.ContainsKey(NickNameField))
        {
            contact.NickName = this.AdditionalData[NickNameField] as string;
        }
    }

    /// <summary>
    /// Replaces the contact's list with one Graph EmailAddress per entry, keeping order.
    /// </summary>
    private void ConvertBackEmailAddresses(Microsoft.Graph.Contact contact)
    {
        contact.EmailAddresses = this.EmailAddresses.Select(e => new Microsoft.Graph.EmailAddress()
        {
            Address = e.Address,
            Name = e.Name
        }).ToList();
    }

    /// <summary>
    /// Example: phones tagged home A, mobile B and mobile C give HomePhones [A] and MobilePhone B.
    /// Only the first mobile number is kept, an empty string is used when there is none, and tags
    /// other than the three matched here are ignored. Tag comparison is case-sensitive.
    /// </summary>
    private void ConvertBackPhones(Microsoft.Graph.Contact contact)
    {
        if (this.Phones != null)
        {
            contact.HomePhones = this.Phones.Where(p => p.Type == "home").Select(p => p.Number).ToList();
            contact.MobilePhone = this.Phones.Where(p => p.Type == "mobile").Select(p => p.Number)
                                      .FirstOrDefault() ?? string.Empty;
            contact.BusinessPhones = this.Phones.Where(p => p.Type == "business").Select(p => p.Number)
                                         .ToList();
        }
    }

    /// <summary>
    /// Keeps only the first address of each tag and leaves the Graph field null when none matches;
    /// any other tag is ignored.
    /// </summary>
    private void ConvertBackPostalAddresses(Microsoft.Graph.Contact contact)
    {
        if (this.PostalAddresses != null)
        {
            contact.HomeAddress = this.PostalAddresses.Where(p => p.Type == "home")
                                      .Select(p => p.ConvertBackToPhysicalAddress()).FirstOrDefault();
            contact.BusinessAddress = this.PostalAddresses.Where(p => p.Type == "business")
                                          .Select(p => p.ConvertBackToPhysicalAddress()).FirstOrDefault();
            contact.OtherAddress = this.PostalAddresses.Where(p => p.Type == "other")
                                       .Select(p => p.ConvertBackToPhysicalAddress()).FirstOrDefault();
        }
    }

    /// <summary>
    /// Each missing value, including every field when Work is null, becomes an empty string.
    /// </summary>
    private void ConvertBackWork(Microsoft.Graph.Contact contact)
    {
        contact.JobTitle = this.Work?.JobTitle ?? string.Empty;
        contact.CompanyName = this.Work?.CompanyName ?? string.Empty;
        contact.Department = this.Work?.Department ?? string.Empty;
        contact.Profession = this.Work?.Profession ?? string.Empty;
        contact.AssistantName = this.Work?.AssistantName ?? string.Empty;
        contact.Manager = this.Work?.Manager ?? string.Empty;
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so this can run only once on a dictionary that
    /// lacks these keys. Null values from the contact are stored as they are.
    /// </summary>
    private void SetAdditionalData(Microsoft.Graph.Contact contact)
    {
        this.AdditionalData ??= new Dictionary<string, object?>();

        this.AdditionalData.Add(CategoriesField, contact.Categories);
        this.AdditionalData.Add(ChildrenField, contact.Children);
        this.AdditionalData.Add(GenerationField, contact.Generation);
        this.AdditionalData.Add(ImAddressesField, contact.ImAddresses);
        this.AdditionalData.Add(InitialsField, contact.Initials);
        this.AdditionalData.Add(SpouseNameField, contact.SpouseName);
        this.AdditionalData.Add(CompanyNameField, contact.YomiCompanyName);
        this.AdditionalData.Add(GivenNameField, contact.YomiGivenName);
        this.AdditionalData.Add(SurnameField, contact.YomiSurname);
        this.AdditionalData.Add(FileAsField, contact.FileAs);
        this.AdditionalData.Add(NickNameField, contact.NickName);
    }

    /// <summary>
    /// Overwrites DisplayName with the first non-blank of FirstName, MiddleName and LastName, then
    /// the first email address, then Id. Example: FirstName "  ", MiddleName null and LastName
    /// "Doe" give "Doe".
    /// </summary>
    private void SetDisplayNameIfNullOrWhiteSpace()
    {
        if (!string.IsNullOrWhiteSpace(this.FirstName))
        {
            this.DisplayName = this.FirstName;
        }
        else if (!string.IsNullOrWhiteSpace(this.MiddleName))
        {
            this.DisplayName = this.MiddleName;
        }
        else if (!string.IsNullOrWhiteSpace(this.LastName))
        {
            this.DisplayName = this.LastName;
        }
        else if (this.EmailAddresses.Any())
        {
            this.DisplayName = this.EmailAddresses.First().Address;
        }
        else
        {
            this.DisplayName = this.Id;
        }
    }

    /// <summary>
    /// Appends to the existing list rather than replacing it, and skips entries whose address is
    /// null, empty or whitespace.
    /// </summary>
    private void SetEmailAddresses(Microsoft.Graph.Contact contact)
    {
        this.EmailAddresses ??= new List<EmailAddress>();
        foreach (var emailAddress in contact.EmailAddresses)
        {
            if (!string.IsNullOrWhiteSpace(emailAddress.Address))
            {
                this.EmailAddresses.Add(new EmailAddress { Address = emailAddress.Address, Name = emailAddress.Name });
            }
        }
    }

    /// <summary>
    /// Adds home numbers, then the mobile number, then business numbers, and skips blank values.
    /// The tags match the filters in ConvertBackPhones, so a round trip keeps each number's
    /// category.
    /// </summary>
    private void SetPhones(Microsoft.Graph.Contact contact)
    {
        this.Phones ??= new List<Phone>();

        foreach (var phone in contact.HomePhones.OrEmptyIfNull())
        {
            if (!string.IsNullOrWhiteSpace(phone))
            {
                this.Phones.Add(new Phone { Number = phone, Type = "home" });
            }
        }

        if (!string.IsNullOrWhiteSpace(contact.MobilePhone))
        {
            this.Phones.Add(new Phone { Number = contact.MobilePhone, Type = "mobile" });
        }

        foreach (var phone in contact.BusinessPhones.OrEmptyIfNull())
        {
            if (!string.IsNullOrWhiteSpace(phone))
            {
                this.Phones.Add(new Phone { Number = phone, Type = "business" });
            }
        }
    }

    /// <summary>
    /// Adds at most one address for each tag, using the same tags that ConvertBackPostalAddresses
    /// selects on.
    /// </summary>
    private void SetPostalAddresses(Microsoft.Graph.Contact contact)
    {
        this.PostalAddresses ??= new List<PostalAddress>();

        if (contact.HomeAddress != null)
        {
            this.PostalAddresses.Add(new PostalAddress(contact.HomeAddress) { Type = "home" });
        }

        if (contact.BusinessAddress != null)
        {
            this.PostalAddresses.Add(new PostalAddress(contact.BusinessAddress) { Type = "business" });
        }

        if (contact.OtherAddress != null)
        {
            this.PostalAddresses.Add(new PostalAddress(contact.OtherAddress) { Type = "other" });
        }
    }

    /// <summary>
    /// Replaces any existing Work object with a new one built from the contact's job fields.
    /// </summary>
    private void SetWork(Microsoft.Graph.Contact contact)
    {
        this.Work = new Work
                    {
                        JobTitle = contact.JobTitle,
                        CompanyName = contact.CompanyName,
                        Department = contact.Department,
                        OfficeLocation = contact.OfficeLocation,
                        Profession = contact.Profession,
                        AssistantName = contact.AssistantName,
                        Manager = contact.Manager
                    };
    }

    #endregion
}
