/*
 * Turns Exchange Web Services contact groups into contact list DTOs, one per group. Each member's
 * name and address become list items. The id, body text, dates and modification details are copied
 * from the group.
 */
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.SelridorRest.Contact;
using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.Mappers;

public static class ContactListMapper
{
    public static IEnumerable<ContactList> ToDto(
        this IEnumerable<ContactGroup> contactGroup)
    {
        var result = new List<ContactList>();

        foreach (var contact in contactGroup)
        {
            var items = new List<ContactListItem>();
            // A group with no member collection gives an empty item list instead of failing.
            var itemMembers = contact.Members?.Select(s => new ContactEmailAddress
            {
                Name = s.AddressInformation.Name,
                Address = s.AddressInformation.Address
            }).ToList();

            items.AddRange(itemMembers?.Select(row => new ContactListItem
            {
                Name = row.Name, 
                Email = row.Address
            }) ?? Array.Empty<ContactListItem>());

            // `Id`, `Body` and each member's `AddressInformation` are dereferenced directly, so
            // they must be present on every group passed in.
            result.Add(new ContactList(
                contact.Id.UniqueId, 
                contact.DisplayName,
                contact.Body.Text, 
                contact.IsUnmodified, 
                contact.DateTimeCreated,
                contact.LastModifiedName,
                contact.LastModifiedTime, 
                items));
        }

        return result;
    }
}
