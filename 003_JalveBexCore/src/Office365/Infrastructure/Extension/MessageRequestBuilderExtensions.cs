/*
 * Adds a Value() step that appends the "$value" segment to a message request URL, giving a builder
 * for the message's raw content on the same client.
 */
using System.Net.Http;
using JalveBex.Core.Office365.DTO.Graph;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class MessageRequestBuilderExtensions
{
    public static IMessageValueRequestBuilder Value(this IMessageRequestBuilder builder) =>
        new MessageValueRequestBuilder(builder.AppendSegmentToRequestUrl("$value"), builder.Client);
}
