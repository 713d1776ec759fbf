/*
 * Tests HubClient's requests and decoding, how it maps HTTP statuses and failures to HubError
 * reasons, and HttpHubTransport's redirect rules. FakeTransport records each request's method,
 * path and body for the assertions. Redirects is a handler that answers with fixed redirects, so
 * the real transport can be tested without a network.
 */
using System.Net;
using LantaLin.Core.Hub;

namespace LantaLin.Tests.Core;

public class HubClientTests
{
    private static readonly Uri Hub = new("https://hub.test/");

    [Fact]
    public async Task ChecksInWithTokenAndPrintersAndDecodesTheAnswer()
    {
        var transport = new FakeTransport((_, _) => FakeTransport.Json("""
            {"ready":[{"id":"r1","from":{"name":"Ann","handle":"ann"},"rows":8,"sentAt":"2026-01-01T00:00:00Z","expiresAt":"2026-01-02T00:00:00Z","printer":{"id":"p1","name":"Desk"}}],
             "waiting":[],"mqtt":{"url":"mqtt://127.0.0.1:1","username":"u","password":"p","topic":"t"},"otherPrinters":[{"name":"Hall","on":"PC2"}]}
            """));
        // One kept printer is listed, so the request body must carry it with its default flag.
        var check = await new HubClient(Hub, "tok", transport).CheckAsync("1.0", [new HubListedPrinter("p1", "Desk", true)]);
        Assert.Equal("p1", check.Ready[0].Printer!.Id);
        // The sender text is built from from.name, giving "From Ann".
        Assert.Equal("From Ann", check.Ready[0].Sender);
        Assert.Equal("t", check.Mqtt!.Topic);
        // No redirect happened, so MovedTo is null.
        Assert.Null(check.MovedTo);
        var (method, path, body) = Assert.Single(transport.Sent);
        Assert.Equal(("POST", "/api/device/check"), (method, path));
        Assert.Contains("\"printers\":[{\"id\":\"p1\",\"name\":\"Desk\",\"default\":true}]", body);
    }

    [Theory]
    [InlineData(401, HubError.Reason.Unlinked)]
    [InlineData(409, HubError.Reason.Gone)]
    [InlineData(410, HubError.Reason.LinkExpired)]
    [InlineData(500, HubError.Reason.Refused)]
    public async Task AnswersThatAreNotSuccessesAreHubErrors(int status, HubError.Reason why)
    {
        // Every status gets the same error body. Only Refused is expected to surface its text.
        var transport = new FakeTransport((_, _) => FakeTransport.Json("""{"error":"Nope."}""", (HttpStatusCode)status));
        // LinkAsync is called with no token, as a device that is not yet linked.
        var error = await Assert.ThrowsAsync<HubError>(() => new HubClient(Hub, null, transport).LinkAsync("c", "PC", "1.0"));
        Assert.Equal(why, error.Why);
        // Only for Refused does the error keep the hub's message and the HTTP status (500).
        if (why == HubError.Reason.Refused) Assert.Equal(("Nope.", 500), (error.Message, error.Status));
    }

    [Fact]
    public async Task UnreadableOrUnreachableAnswersAreUnreachable()
    {
        // Truncated JSON is reported as Unreachable, the same reason as a transport exception, so
        // callers treat an unreadable answer like no answer.
        var garbled = new FakeTransport((_, _) => FakeTransport.Json("{"));
        Assert.Equal(HubError.Reason.Unreachable, (await Assert.ThrowsAsync<HubError>(() => new HubClient(Hub, "t", garbled).DecideAsync("x", HubDecision.Always))).Why);
        var down = new FakeTransport((_, _) => throw new HttpRequestException("refused"));
        Assert.Equal(HubError.Reason.Unreachable, (await Assert.ThrowsAsync<HubError>(() => new HubClient(Hub, "t", down).UnlinkAsync())).Why);
        // 202 Accepted from PairTokenAsync gives null, meaning the code is not confirmed yet, not
        // an error.
        var pending = new FakeTransport((_, _) => FakeTransport.Json("{}", HttpStatusCode.Accepted));
        Assert.Null(await new HubClient(Hub, null, pending).PairTokenAsync("d"));
    }

    [Fact]
    public async Task TransportFollowsA308ToAnotherHttpsHostOnly()
    {
        var handler = new Redirects();
        var transport = new HttpHubTransport(handler);
        // The 308 to an https URL on another host is followed. The final response carries the
        // request that reached new.test.
        using var moved = await transport.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://old.test/api/device/check") { Content = new StringContent("{}") }, default);
        Assert.Equal(HttpStatusCode.OK, moved.StatusCode);
        Assert.Equal("https://new.test/api/device/check", moved.RequestMessage!.RequestUri!.AbsoluteUri);
        Assert.Equal(new Uri("https://new.test/"), HubRedirect.Moved(new Uri("https://old.test/"), moved.RequestMessage.RequestUri));

        using var other = await transport.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://old.test/other"), default);
        // A 302 is handed back unfollowed, as is a 308 whose target is plain http.
        Assert.Equal(HttpStatusCode.Found, other.StatusCode);
        using var plain = await transport.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://old.test/plain"), default);
        Assert.Equal(HttpStatusCode.PermanentRedirect, plain.StatusCode);
    }

    /// <summary>old.test moves check with a 308 and other with a 302; plain moves to http.</summary>
    private sealed class Redirects : HttpMessageHandler
    {
        /// <summary>
        /// Answers by host and path: new.test always succeeds, /other and /plain give their fixed
        /// redirects, and every other path on the old host gets a 308 to the same path on new.test.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            var uri = request.RequestUri!;
            var response = uri.Host == "new.test" ? new HttpResponseMessage(HttpStatusCode.OK)
                : uri.AbsolutePath == "/other" ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://new.test/other") } }
                : uri.AbsolutePath == "/plain" ? new HttpResponseMessage(HttpStatusCode.PermanentRedirect) { Headers = { Location = new Uri("http://new.test/plain") } }
                : new HttpResponseMessage(HttpStatusCode.PermanentRedirect) { Headers = { Location = new Uri("https://new.test" + uri.AbsolutePath) } };
            // Setting RequestMessage lets the caller see which URI finally answered.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
