/*
 * Contact access for a user: adds and updates contacts, stamps extra data on them, and reads or
 * writes contact photos.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IContactProvider : IProviderBase<Contact>, IDisposable
{
    Task<Contact> AddContactAsync(string msUserId, Contact contact);
    /// <summary>
    /// The update takes the target id apart from the Contact body.
    /// </summary>
    Task<Contact> UpdateContactAsync(string msUserId, Contact contact, string contactId);
    /// <summary>
    /// Links an object to its original id through a separate call after the object is written.
    /// </summary>
    Task SetAdditionalDataAsync(string msUserId, string objectId, string orginalObjectId);
    Task<ProfilePhoto> GetUserContactPhotoAsync(string userId, string contactId);
    /// <summary>
    /// Photo metadata and photo content come from separate calls; the update writes content from a
    /// stream.
    /// </summary>
    Task<Stream> GetUserContactPhotoContentStreamAsync(string userId, string contactId);
    Task UpdateUserContactPhotoAsync(string userId, string contactId, Stream content);
}
