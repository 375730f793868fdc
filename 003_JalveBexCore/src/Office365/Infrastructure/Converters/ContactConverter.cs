/*
 * Converts a Microsoft Graph contact into vCard 2.1 text. SerializeToVcard copies names, title,
 * company, notes, categories and birthday directly. It gathers phones, addresses and emails
 * through three helpers before handing the card to the vCard serializer. Each helper copes with
 * missing collections or addresses by producing empty or blank entries instead of throwing.
 */
using Microsoft.Graph;
using MixERP.Net.VCards;
using MixERP.Net.VCards.Models;
using MixERP.Net.VCards.Serializer;
using MixERP.Net.VCards.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Office365.Infrastructure.Converters;

public static class ContactConverter
{
    public const string Extension = "vcf";

    /// <summary>
    /// Categories stays null when the contact has none. BirthDay takes the clock time of the stored
    /// offset value without converting it.
    /// </summary>
    public static string SerializeToVcard(Contact contact)
    {
        var vCard = new VCard
        {
            Version = VCardVersion.V2_1,
            FormattedName = contact.DisplayName,
            Title = contact.Title,
            Organization = contact.CompanyName,
            OrganizationalUnit = contact.Department,
            FirstName = contact.GivenName,
            MiddleName = contact.MiddleName,
            LastName = contact.Surname,
            NickName = contact.NickName,
            Note = contact.PersonalNotes,
            Categories = contact.Categories?.ToArray(),
            BirthDay = contact.Birthday?.DateTime,
            Telephones = GetPhones(contact),
            Addresses = GetAddresses(contact),
            Emails = GetEmails(contact)
        };

        return VCardSerializer.Serialize(vCard);
    }

    /// <summary>
    /// The mobile entry always comes first, even when MobilePhone is null, followed by home and
    /// then business numbers in source order. For example, one home and two business numbers give
    /// four telephones.
    /// </summary>
    private static IEnumerable<Telephone> GetPhones(Contact contact)
    {
        var phones = new List<Telephone>
        {
            new()
            {
                Number = contact.MobilePhone,
                Type = TelephoneType.Cell
            }
        };

        phones.AddRange(contact.HomePhones?.Select(phone => new Telephone
        {
            Number = phone,
            Type = TelephoneType.Home
        }) ?? Array.Empty<Telephone>());

        phones.AddRange(contact.BusinessPhones?.Select(phone => new Telephone
        {
            Number = phone,
            Type = TelephoneType.Work
        }) ?? Array.Empty<Telephone>());

        return phones;
    }

    private static IEnumerable<Address> GetAddresses(Contact contact)
    {
        // Always writes home, work and other addresses, even when the contact has none of them.
        // State fills Region, and the other address is typed as International.
        var addresses = new List<Address>
        {
            new()
            {
                Country = contact.HomeAddress?.CountryOrRegion,
                Region = contact.HomeAddress?.State,
                Locality = contact.HomeAddress?.City,
                Street = contact.HomeAddress?.Street,
                PostalCode = contact.HomeAddress?.PostalCode,
                Type = AddressType.Home
            },
            new()
            {
                Country = contact.BusinessAddress?.CountryOrRegion,
                Region = contact.BusinessAddress?.State,
                Locality = contact.BusinessAddress?.City,
                Street = contact.BusinessAddress?.Street,
                PostalCode = contact.BusinessAddress?.PostalCode,
                Type = AddressType.Work
            },
            new()
            {
                Country = contact.OtherAddress?.CountryOrRegion,
                Region = contact.OtherAddress?.State,
                Locality = contact.OtherAddress?.City,
                Street = contact.OtherAddress?.Street,
                PostalCode = contact.OtherAddress?.PostalCode,
                Type = AddressType.International
            }
        };

        return addresses;
    }

    private static IEnumerable<Email> GetEmails(Contact contact)
    {
        // A null address list yields no emails, and every address is typed SMTP whatever its
        // source.
        IEnumerable<Email> emails = contact.EmailAddresses?.Select(emailAddress => new Email()
            {
                EmailAddress = emailAddress.Address,
                Type = EmailType.Smtp
            })
            .ToList() ?? Enumerable.Empty<Email>();

        return emails;
    }
}
