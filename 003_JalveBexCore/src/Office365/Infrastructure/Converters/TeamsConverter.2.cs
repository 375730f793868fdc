/*
 * Parses raw MIME email bytes into a TeamsEmail. The JSON in a supervisory-review header supplies
 * the object, and the message's HTML body and subject are copied onto it. Any failure yields null
 * instead of an exception.
 */
using JalveBex.Core.Office365.DTO.Teams;
using MimeKit;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Infrastructure.Converters;

public static class TeamsConverter
{
    private const string TeamsContext = "X-MS-Exchange-Organization-SupervisoryReview-TeamsContext";
    public static async Task<TeamsEmail?> ConvertAsync(byte[] emailBytes, CancellationToken? token = null)
    {
        try
        {
            using var stream = new MemoryStream(emailBytes);
            
            var email = await MimeMessage.LoadAsync(stream, token ?? CancellationToken.None);

            // A missing header throws here, and the catch below turns that into null, just as it
            // does for JSON that cannot be parsed.
            var teamsEmail = JsonConvert.DeserializeObject<TeamsEmail>(email.Headers[TeamsContext] ?? throw new ArgumentException("message"));
            if (teamsEmail is null)
            {
                throw new InvalidOperationException("Can't deserialize");
            }

            teamsEmail.Body = email.HtmlBody;
            teamsEmail.Subject = email.Subject;

            return teamsEmail;
        }
        catch
        {
            // Errors from MIME parsing, header lookup and deserialization all end here as a null
            // result, and so does cancellation.
            return null;
        }
    }
    
}
