/*
 * Extends Graph user request builders with requests for the user purpose under mailbox settings,
 * one for the plain segment and one for the V2 segment. Both return a request that reads the JSON
 * 'value' field and parses it into the local UserPurpose enum.
 */
using System.Net.Http;
using JalveBex.Core.Office365.DTO.Graph;
using Microsoft.Graph;
using System.Text.Json.Serialization;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class UserRequestBuilderExtensions
{
    public static UserPurposeRequest UserPurpose(this IUserRequestBuilder builder) =>
        new(builder.AppendSegmentToRequestUrl("mailboxSettings/userPurpose"), builder.Client);
    
    /// <summary>
    /// Uses the same request type as UserPurpose; only the appended segment differs.
    /// </summary>
    public static UserPurposeRequest UserPurposeV2(this IUserRequestBuilder builder) =>
        new(builder.AppendSegmentToRequestUrl("mailboxSettings/userPurposeV2"), builder.Client);

    public class UserPurposeRequest : BaseRequest
    {
        public UserPurposeRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options = null) : base(requestUrl, client, options)
        {
        }

        public async Task<DTO.Graph.UserPurpose> GetAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The response must contain a 'value' string; JsonRequired makes deserialization
                // fail without it.
                var result = await SendAsync<ValueDto>(null, cancellationToken, HttpCompletionOption.ResponseContentRead);
                // The parse ignores case, so a value that differs from a member name only in case
                // still parses. An unknown name throws ArgumentException, which the catch below
                // does not handle.
                var purpose = Enum.Parse<DTO.Graph.UserPurpose>(result.Value, true);

                return purpose;
            }
            catch (ServiceException ex) when (ex.IsMatch("MailboxNotEnabledForRESTAPI"))
            {
                // Graph API supports only Business (Microsoft365) users and not Personal users
                // https://learn.microsoft.com/en-us/graph/api/resources/mailboxsettings?view=graph-rest-v1.0
                return DTO.Graph.UserPurpose.UNKNOWN;
            }
        }

        /// <summary>
        /// Private shape of the response body, holding only the required 'value' property.
        /// </summary>
        private sealed class ValueDto
        {
            [JsonRequired] 
            public required string Value { get; set; }
        }
    }
}
