/*
 * Tests HubPairing's device-code flow. StartAsync asks /api/device/pair for a code, then WaitAsync
 * polls for a token at the pairing interval until the device is linked, the code expires, or the
 * wait is cancelled. A FakeTimeProvider replaces the clock. RunAsync advances it 5 seconds at a
 * time while the wait is still running.
 */
using System.Net;
using LantaLin.Core.Hub;
using Microsoft.Extensions.Time.Testing;

namespace LantaLin.Tests.Core;

public class HubPairingTests
{
    /// <summary>
    /// The hub asks for a 2-second interval, yet the test below expects Interval to be 5 seconds,
    /// so the pairing polls no faster than that. The code expires after 60 seconds.
    /// </summary>
    private const string Code = """{"deviceCode":"dev","userCode":"ABCD","url":"https://hub.test/pair","expiresIn":60,"interval":2}""";

    private static async Task<(HubPairing, FakeTimeProvider)> StartAsync(Func<int, HttpResponseMessage> token)
    {
        var asked = 0;
        // Every path other than /api/device/pair counts as a token poll, and asked numbers those
        // polls from 1.
        var transport = new FakeTransport((request, _) => request.RequestUri!.AbsolutePath == "/api/device/pair"
            ? FakeTransport.Json(Code) : token(++asked));
        var time = new FakeTimeProvider();
        return (await HubPairing.StartAsync(new HubClient(new Uri("https://hub.test/"), null, transport), "PC", "1.0", "install", time), time);
    }

    private static async Task<HubPairing.Outcome> RunAsync(HubPairing pairing, FakeTimeProvider time, CancellationToken cancellation = default)
    {
        // The wait is started before the clock moves, so its first timer is set on the fake clock.
        var waiting = pairing.WaitAsync(cancellation);
        while (!waiting.IsCompleted)
        {
            // A short real delay lets the polling loop reach its next timer before the fake time
            // jumps ahead.
            await Task.Delay(5);
            time.Advance(TimeSpan.FromSeconds(5));
        }
        return await waiting;
    }

    [Fact]
    public async Task LinksOnceTheCodeIsConfirmed()
    {
        // The first two polls answer 202 (not confirmed yet) and the third answers with the
        // account.
        var (pairing, time) = await StartAsync(asked => asked < 3
            ? FakeTransport.Json("{}", HttpStatusCode.Accepted)
            : FakeTransport.Json("""{"token":"tok","person":{"name":"Ann","handle":"ann"},"hub":"https://hub.test/"}"""));
        Assert.Equal(("ABCD", TimeSpan.FromSeconds(5)), (pairing.UserCode, pairing.Interval));
        // The page is the hub's url with the user code added as a query.
        Assert.Equal("https://hub.test/pair?code=ABCD", pairing.Page.AbsoluteUri);
        var linked = Assert.IsType<HubPairing.Outcome.Linked>(await RunAsync(pairing, time));
        Assert.Equal(("tok", "ann"), (linked.Account.Token, linked.Account.Person.Handle));
    }

    [Fact]
    public async Task ExpiresWhenTheHubSaysSo()
    {
        // A 410 from the token poll ends the wait as Expired at once.
        var (pairing, time) = await StartAsync(_ => FakeTransport.Json("{}", HttpStatusCode.Gone));
        Assert.IsType<HubPairing.Outcome.Expired>(await RunAsync(pairing, time));
    }

    [Fact]
    public async Task AFailingQuestionIsShownAndTheCodeRunsOutOnTheClock()
    {
        // Each poll fails with 503. The hub's message is shown once through ProblemChanged, not
        // once per poll. The wait then runs until the clock passes ExpiresAt.
        var (pairing, time) = await StartAsync(_ => FakeTransport.Json("""{"error":"Down for a bit."}""", HttpStatusCode.ServiceUnavailable));
        var problems = new List<string?>();
        pairing.ProblemChanged += problems.Add;
        Assert.IsType<HubPairing.Outcome.Expired>(await RunAsync(pairing, time));
        Assert.Equal(["Down for a bit."], problems);
        Assert.True(time.GetUtcNow() >= pairing.ExpiresAt);
    }

    [Fact]
    public async Task CancellingEndsTheWait()
    {
        var (pairing, time) = await StartAsync(_ => FakeTransport.Json("{}", HttpStatusCode.Accepted));
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before the wait starts. WaitAsync returns the Cancelled outcome
        // instead of throwing.
        cancel.Cancel();
        Assert.IsType<HubPairing.Outcome.Cancelled>(await RunAsync(pairing, time, cancel.Token));
    }
}
