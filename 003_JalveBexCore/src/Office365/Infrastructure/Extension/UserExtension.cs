/*
 * Maps a Graph user into the user request model, with fallbacks for missing names and phone. It
 * also adds a SharePoint client helper that ensures a site user by principal name and loads it.
 */
using JalveBex.Core.Selridor.DTO.Request;
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using UserRequest = JalveBex.Core.Selridor.DTO.Request.UserRequest;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class UserExtension
{
    public static UserRequest ToTallatixUser(this Microsoft.Graph.User user)
    {       
        var userStio = new UserRequest(user.Mail, user.Id)
        {
            CompanyRole = user.JobTitle,
            CreateDate = user.CreatedDateTime?.DateTime
        };

        if (!String.IsNullOrEmpty(user.GivenName))
        {
            userStio.FirstName = user.GivenName;
        }
        else
        {
            // A missing given name becomes a single space, not null or empty.
            userStio.FirstName = (" ");
        }
        if (!String.IsNullOrEmpty(user.Surname))
        {
            userStio.LastName = user.Surname;
        }
        else
        {
            var splitName = user.Mail.Split('@', StringSplitOptions.RemoveEmptyEntries);
            if (splitName is not null && splitName.Length > 0)
            {
                userStio.LastName = splitName[0];
            }
            else
            {
                // This is reached only when the mail is empty or made only of '@' characters,
                // since Split never returns null.
                throw new ArgumentException("User must have valid name.");
            }
        }
        if(user.BusinessPhones is not null)
        {
            var phones = user.BusinessPhones.ToList();
            if (phones.Count > 0)
            {
                // Only the first business phone is kept; an empty list leaves the phone number
                // unset.
                userStio.PhoneNumber = phones[0];
            }
        }

        return userStio;
    }

    public static async Task<Microsoft.SharePoint.Client.User?> EnsureUser(this ClientContext context, string userPrincipalName)
    {
        // A null ServerObjectIsNull returns null before any server round trip.
        if (context.Web.ServerObjectIsNull == null)
        {
            return null;
        }

        // EnsureUser adds the principal to the site when needed. Load and ExecuteQueryAsync then
        // fetch the user's properties in a single round trip.
        var user = context.Web.EnsureUser(userPrincipalName);
        context.Load(user);
        await context.ExecuteQueryAsync();

        return user;
    }
}
