/*
 * Creates an HTTP message handler for a task id and an optional feature id.
 */
using System.Net.Http;

namespace JalveBex.Core.Infrastructure.Injection
{
    public delegate HttpMessageHandler HttpMessageHandlerFactory(string taskId, string featureId = null);
}
