/*
 * Parses raw email bytes as MIME, reads the Teams context header as JSON into a TeamsEmail, then
 * sets its body and subject from the message. Any failure returns null instead of throwing.
 */
using JalveBex.Core.Office365.DTO.Teams;
using MimeKit;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Infrastructure.Converters
{
    public static class TeamsConverter
    {
        private const string TeamsContext = "X-MS-Exchange-Organization-SupervisoryReview-TeamsContext";

        public static async Task<TeamsEmail?> ConvertAsync(byte[] emailBytes, CancellationToken? token = null)
        {
            try
            {
                var ms = new MemoryStream(emailBytes);
                // A null token falls back to default, meaning no cancellation.
                var message = await MimeMessage.LoadAsync(ms, token ?? default);

                // Парсим контекст чата
                var chatContext = message.Headers[TeamsContext];
                // A missing header throws here, and the catch below turns that into null.
                var contextValue =
                    chatContext ?? throw new ArgumentException("message");

                var propsJson = JsonConvert.DeserializeObject<TeamsEmail>(contextValue);

                if (propsJson is null)
                {
                    throw new InvalidOperationException("Can't deserialize");
                }

                // Получаем контент сообщения
                propsJson.Body = message.HtmlBody;
                propsJson.Subject = message.Subject;

                return propsJson;
            }
            catch
            {
                return null;
            }
        }
    }
}
