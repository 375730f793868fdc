/*
 * Copies Microsoft Graph contacts to and from the contact metadata DTO field by field. The forward
 * direction takes the photo as a separate argument, because it is not read from the contact. The
 * reverse direction writes every mapped field except the photo back onto an existing contact.
 */
using JalveBex.Core.Office365.DTO.SelridorRest.Contact;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Mappers;

public static class ContactMapper
{
    public static ContactMetadata Map(this Contact contact, string? photo)
    {
        return new ContactMetadata
        {
            Id = contact.Id,
            DisplayName = contact.DisplayName,
            Nickname = contact.NickName,
            GivenName = contact.GivenName,
            MiddleName = contact.MiddleName,
            Surname = contact.Surname,
            ContactPhoto = photo,
            Categories = contact.Categories?.ToList(),
            Birthday = contact.Birthday,
            EmailAddresses = contact.EmailAddresses?.ToList() ?? new(),
            BusinessAddress = contact.BusinessAddress,
            BusinessHomePage = contact.BusinessHomePage,
            BusinessPhones = contact.BusinessPhones?.ToList() ?? new(),
            CompanyName = contact.CompanyName,
            Department = contact.Department,
            FileAs = contact.FileAs,
            Generation = contact.Generation,
            HomeAddress = contact.HomeAddress,
            HomePhones = contact.HomePhones?.ToList() ?? new(),
            ImAddresses = contact.ImAddresses?.ToList() ?? new(),
            Initials = contact.Initials,
            JobTitle = contact.JobTitle,
            Manager = contact.Manager,
            MobilePhone = contact.MobilePhone,
            OfficeLocation = contact.OfficeLocation,
            OtherAddress = contact.OtherAddress,
            Profession = contact.Profession,
            SpouseName = contact.SpouseName,
            Title = contact.Title,
            Children = contact.Children?.ToList() ?? new()
        };
    }

    /// <summary>
    /// Copies the fields onto an existing contact; a null Id in the metadata keeps the target's
    /// current Id.
    /// </summary>
    public static void Map(ContactMetadata from, Contact to)
    {
        // The metadata's lists are assigned by reference, so the contact and the DTO share the
        // same collection instances afterwards. `ContactPhoto` is not written back.
        to.DisplayName = from.DisplayName;
        to.NickName = from.Nickname;
        to.GivenName = from.GivenName;
        to.MiddleName = from.MiddleName;
        to.Surname = from.Surname;
        to.Id = from.Id ?? to.Id;
        to.Categories = from.Categories;
        to.Birthday = from.Birthday;
        to.EmailAddresses = from.EmailAddresses;
        to.BusinessAddress = from.BusinessAddress;
        to.BusinessHomePage = from.BusinessHomePage;
        to.BusinessPhones = from.BusinessPhones;
        to.CompanyName = from.CompanyName;
        to.Department = from.Department;
        to.FileAs = from.FileAs;
        to.Generation = from.Generation;
        to.HomeAddress = from.HomeAddress;
        to.HomePhones = from.HomePhones;
        to.ImAddresses = from.ImAddresses;
        to.Initials = from.Initials;
        to.JobTitle = from.JobTitle;
        to.Manager = from.Manager;
        to.MobilePhone = from.MobilePhone;
        to.OfficeLocation = from.OfficeLocation;
        to.OtherAddress = from.OtherAddress;
        to.Profession = from.Profession;
        to.SpouseName = from.SpouseName;
        to.Title = from.Title;
        to.Children = from.Children;
    }
}
