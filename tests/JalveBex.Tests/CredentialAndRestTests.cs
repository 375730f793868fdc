/*
 * Two tests that need no running program. One checks that SelridorSettings keeps its password only
 * in encrypted form yet gives it back. The other drives RestClient through an in-memory
 * HttpMessageHandler, so its mapping of successes and error bodies is checked without a server.
 */
using System.Net;
using System.Text;
using JalveBex.Core.Data;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using Serilog;
using Xunit;

namespace JalveBex.Tests;

public class CredentialAndRestTests
{
    [Fact]
    public void The_stored_password_is_kept_encrypted_and_reads_back()
    {
        var settings = new SelridorSettings { Password = "agent-secret" };

        Assert.NotNull(settings.SecurePassword);
        Assert.DoesNotContain("agent-secret", settings.SecurePassword);
        Assert.Equal("agent-secret", settings.Password);
        // Two settings given the same password must hold different encrypted text, so equal
        // passwords never show as equal stored values.
        Assert.NotEqual(settings.SecurePassword, new SelridorSettings { Password = "agent-secret" }.SecurePassword);
    }

    [Fact]
    public async Task A_success_answers_with_code_0_and_an_error_body_gives_the_server_code()
    {
        // The handler answers by path alone: a path ending in /heartbeat gets 200 with
        // agentConfigUpdateTime 7, and every other request gets a 400 whose JSON body carries
        // errorCode and content.details.
        using var client = new RestClient("server", new LoggerConfiguration().CreateLogger(), new Answer(request =>
            request.RequestUri!.AbsolutePath.EndsWith("/heartbeat")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"agentConfigUpdateTime\":7}") }
                : new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("{\"errorCode\":-16010,\"content\":{\"details\":\"old agent\"}}", Encoding.UTF8, "application/json")
                }));

        var success = await client.SendRequestWithRestResponseAsync<object, HeartBeatDetails>("agent/agents/a/heartbeat", HttpMethod.Post);
        var failure = await client.SendRequestWithRestResponseAsync<object, HeartBeatDetails>("agent/tasks/next", HttpMethod.Get);

        Assert.True(success.IsSuccess);
        Assert.Equal(7, success.Content!.AgentConfigUpdateTime);
        Assert.False(failure.IsSuccess);
        Assert.Equal(-16010, failure.ErrorCode);
        Assert.Equal("old agent", failure.ErrorResponse!.Content.Details);
    }

    /// <summary>
    /// Test double that turns each request straight into the response the function gives, with no
    /// network involved and the cancellation token unused.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
