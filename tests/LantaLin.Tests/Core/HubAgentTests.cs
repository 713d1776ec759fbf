/*
 * Drives HubAgent.CheckInAsync against a scripted FakeTransport. The fake answers
 * /api/device/check with a ready list built from Print plus one fixed waiting print, w1. It serves
 * an 8-row one-bit PNG for any path ending in /claim and answers every other request with {}. The
 * tests check the CheckIn result, which print results are reported to the hub, and the events the
 * agent raises.
 */
using System.Net;
using LantaLin.Core.Hub;
using LantaLin.Core.Printing;

namespace LantaLin.Tests.Core;

public class HubAgentTests
{
    /// <summary>
    /// Builds one print's JSON. The title is T plus the id and the printer name is N plus the
    /// printer id, so the assertions can trace both.
    /// </summary>
    private static string Print(string id, string printer) =>
        $$"""{"id":"{{id}}","from":{"name":"Ann","handle":"ann"},"rows":8,"sentAt":"2026-01-01T00:00:00Z","expiresAt":"2026-01-02T00:00:00Z","printer":{"id":"{{printer}}","name":"N{{printer}}"},"title":"T{{id}}"}""";

    /// <summary>
    /// A test can replace the check answer with check; returning null from it falls back to the
    /// default answer.
    /// </summary>
    private static FakeTransport Hub(string ready, Func<HttpRequestMessage, HttpResponseMessage?>? check = null) => new((request, _) =>
    {
        var path = request.RequestUri!.AbsolutePath;
        if (path == "/api/device/check")
            return check?.Invoke(request) ?? FakeTransport.Json($$"""{"ready":[{{ready}}],"waiting":[{{Print("w1", "p1")}}]}""");
        return path.EndsWith("/claim") ? FakeTransport.Bytes(OneBitPng.Encode(Pictures.Rows(8))) : FakeTransport.Json("{}");
    });

    private static HubAgent Agent(FakeTransport transport, FakePrinter printer, List<HubEvent>? events = null) =>
        new(new HubClient(new Uri("https://hub.test/"), "tok", transport), printer, "1.0",
            onEvent: hubEvent => { events?.Add(hubEvent); return Task.CompletedTask; });

    [Fact]
    public async Task ClaimsPrintsAndReportsWhatIsReady()
    {
        // FakePrinter reports p2 as NotNow and p3 as Gone, while p1 prints normally.
        var printer = new FakePrinter { States = { ["p2"] = HubPrinterState.NotNow, ["p3"] = HubPrinterState.Gone } };
        var transport = Hub(string.Join(",", Print("r1", "p1"), Print("r2", "p2"), Print("r3", "p3")));
        var events = new List<HubEvent>();

        // The first count is the one print actually printed, r1, and the last matches the single
        // waiting print w1.
        Assert.Equal(new CheckIn.Done(1, 1, 1), await Agent(transport, printer, events).CheckInAsync());

        var job = Assert.Single(printer.Printed);
        Assert.Equal(("Tr1", "p1", "From Ann", PrintSource.Hub, 8), (job.Title, job.Printer, job.Sender, job.Source, job.Rows.Count));
        // The print for a NotNow printer gets no request at all, not even a claim or a result, so
        // it stays on the hub for a later check-in.
        Assert.DoesNotContain(transport.Sent, sent => sent.Path.Contains("/r2/"));
        Assert.Contains(transport.Sent, sent => sent.Path == "/api/device/prints/r1/result" && sent.Body.Contains("\"printed\""));
        // A print whose printer is Gone is reported as stopped instead of being printed.
        Assert.Contains(transport.Sent, sent => sent.Path == "/api/device/prints/r3/result" && sent.Body.Contains("\"stopped\""));
        // The Waiting event carrying the new print w1 comes before the Printed event.
        Assert.Equal("w1", Assert.Single(Assert.IsType<HubEvent.Waiting>(events[0]).New).Id);
        Assert.IsType<HubEvent.Printed>(events[1]);
    }

    [Fact]
    public async Task AFailingPrinterIsReportedAndItsOtherPrintsWait()
    {
        var printer = new FakePrinter { Fails = new PrintFailure(PrintFailure.Reason.NotConnected) };
        var transport = Hub(string.Join(",", Print("r1", "p1"), Print("r2", "p1")));
        // Every print fails with NotConnected. Only r1 is attempted and reported as failed; r2 on
        // the same printer is never touched and waits.
        Assert.Equal(new CheckIn.Done(0, 2, 1), await Agent(transport, printer).CheckInAsync());
        Assert.Contains(transport.Sent, sent => sent.Path == "/api/device/prints/r1/result" && sent.Body.Contains("\"failed\""));
        Assert.DoesNotContain(transport.Sent, sent => sent.Path.Contains("/r2/"));
    }

    [Fact]
    public async Task UnlinkedMovedAndFailedCheckIns()
    {
        var printer = new FakePrinter();
        // A 401 on check-in means the device is no longer linked, while a 500 is a plain failure.
        Assert.IsType<CheckIn.Unlinked>(await Agent(Hub("", _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)), printer).CheckInAsync());
        Assert.IsType<CheckIn.Failed>(await Agent(Hub("", _ => new HttpResponseMessage(HttpStatusCode.InternalServerError)), printer).CheckInAsync());
        var moved = Hub("", _ =>
        {
            var answer = FakeTransport.Json("""{"ready":[],"waiting":[]}""");
            // Giving the answer a request for another host stands in for a followed redirect, and
            // the agent reports Moved with the new base address.
            answer.RequestMessage = new HttpRequestMessage(HttpMethod.Post, "https://new.test/api/device/check");
            return answer;
        });
        Assert.Equal(new CheckIn.Moved(new Uri("https://new.test/")), await Agent(moved, printer).CheckInAsync());
    }
}
