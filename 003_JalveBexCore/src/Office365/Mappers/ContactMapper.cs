using JalveBex.Core.Office365.DTO.SelridorRest.Contact;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Mappers;

public static class ContactMapper
{
    /// <summary>
    /// The photo is passed in separately because the Graph contact object does not carry it here.
    /// </summary>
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
            ContactPhoto = photo
        };
    }

    /// <summary>
    /// Copies name fields onto an existing contact; a null Id in the metadata keeps the target's
    /// current Id.
    /// </summary>
    public static void Map(ContactMetadata from, Contact to)
    {
        to.DisplayName = from.DisplayName;
        to.NickName = from.Nickname;
        to.GivenName = from.GivenName;
        to.MiddleName = from.MiddleName;
        to.Surname = from.Surname;
        to.Id = from.Id ?? to.Id;
    }
}
