using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using LantaLin.Core.Hub;
using LantaLin.Core.Printing;
using LantaLin.Stubs.Hub;
using Microsoft.Extensions.Time.Testing;

namespace LantaLin.Tests.Core;

/// <summary>Pairing, checking in, a nudge, a print and its report, against the stand-in hub and its broker.</summary>
public class StandInHubTests
{
    /// <summary>
    /// Binding port 0 asks the system for a free port. The port is released at once so the server
    /// can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task SignsInChecksInIsNudgedPrintsAndReports()
    {
        await using var server = HubServer.Build(["--port", FreePort().ToString(), "--mqtt-port", FreePort().ToString()]);
        await server.StartAsync();
        var address = new Uri(server.Urls.Single() + "/");
        using var web = new HttpClient { BaseAddress = address };

        var time = new FakeTimeProvider();
        // Pairing uses a client with no token; the account's token comes from the pairing outcome.
        var pairing = await HubPairing.StartAsync(new HubClient(address), "PC1", "1.0", "install", time);
        // The confirmation posts the user code and the person to the pairing page's path, without
        // its query.
        var confirmed = await web.PostAsync(pairing.Page.PathAndQuery.Split('?')[0],
            new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = pairing.UserCode, ["name"] = "Ann", ["handle"] = "ann" }));
        Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
        var waiting = pairing.WaitAsync();
        // The code is already confirmed, so advancing the clock one interval lets the first poll
        // link the device.
        time.Advance(pairing.Interval);
        var account = Assert.IsType<HubPairing.Outcome.Linked>(await waiting).Account;

        var printer = new FakePrinter();
        var listening = new TaskCompletionSource();
        // A 50 ms minimumGap keeps the agent from holding back its check-in after a nudge.
        // onListening with true completes the task once nudges are being received.
        var agent = new HubAgent(new HubClient(new Uri(account.Hub), account.Token), printer, "1.0", minimumGap: TimeSpan.FromMilliseconds(50),
            onListening: now => { if (now) listening.TrySetResult(); return Task.CompletedTask; });
        agent.Start();
        await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(300);

        using var png = new ByteArrayContent(OneBitPng.Encode(Pictures.Rows(24)));
        var sent = await web.PostAsync("api/prints?to=ann&from=ann&title=Hello&printer=desk", png);
        Assert.Equal(HttpStatusCode.Created, sent.StatusCode);
        // Waits up to 10 s, in 50 ms steps, for the nudge to reach the agent and the print to
        // reach the fake printer.
        for (var waited = 0; printer.Printed.Count == 0; waited += 50)
        {
            Assert.True(waited < 10_000, "The nudge never came.");
            await Task.Delay(50);
        }

        await agent.StopAsync();
        Assert.Equal(("Hello", "p1", 24), (printer.Printed[0].Title, printer.Printed[0].Printer, printer.Printed[0].Rows.Count));
        var prints = await web.GetFromJsonAsync<List<Dictionary<string, object?>>>("api/prints");
        // The hub must have recorded the agent's report for the single print as printed.
        Assert.Equal("printed", Assert.Single(prints!)["outcome"]?.ToString());

        // A guest's print waits: it is previewed, decided and then printed.
        var events = new List<HubEvent>();
        var deciding = new HubAgent(new HubClient(new Uri(account.Hub), account.Token), printer, "1.0", onEvent: each => { events.Add(each); return Task.CompletedTask; });
        // A print from bob to ann is a guest's print, so it is only waiting: nothing is printed
        // and one print waits.
        Assert.Equal(HttpStatusCode.Created, (await web.PostAsync("api/prints?to=ann&from=bob&title=Guest", new ByteArrayContent(OneBitPng.Encode(Pictures.Rows(8))))).StatusCode);
        Assert.Equal(new CheckIn.Done(0, 0, 1), await deciding.CheckInAsync());
        var guest = Assert.Single(Assert.IsType<HubEvent.Waiting>(events[0]).New);
        Assert.True(guest.From.IsGuest);
        // PreviewAsync returns the guest print's PNG, 8 rows, before any decision is made.
        Assert.Equal(8, OneBitPng.Rows(await deciding.PreviewAsync(guest.Id)).Count);
        await deciding.DecideAsync(guest.Id, HubDecision.Print);
        // A second decision on the same print is refused as Gone.
        Assert.Equal(HubError.Reason.Gone, (await Assert.ThrowsAsync<HubError>(() => deciding.DecideAsync(guest.Id, HubDecision.Deny))).Why);
        // After the Print decision, the next check-in prints it.
        Assert.Equal(new CheckIn.Done(1, 0, 0), await deciding.CheckInAsync());

        // A link code is exchanged once.
        var code = await (await web.PostAsJsonAsync("api/link-codes", new { handle = "ann" })).Content.ReadFromJsonAsync<Dictionary<string, object>>();
        var linker = new HubClient(address);
        // Exchanging the link code gives a second device, PC2, its own token.
        var second = await linker.LinkAsync(code!["code"].ToString()!, "PC2", "1.0");
        // The second device lists Hall. The first device's check-in then shows it as another
        // device's printer, on PC2.
        await new HubClient(address, second.Token).CheckAsync("1.0", [new HubListedPrinter("h1", "Hall", true)]);
        var others = (await new HubClient(address, account.Token).CheckAsync("1.0")).OtherPrinters;
        Assert.Equal(new HubOtherPrinter("Hall", "PC2"), Assert.Single(others!));
        // The same link code used again is refused as LinkExpired.
        Assert.Equal(HubError.Reason.LinkExpired, (await Assert.ThrowsAsync<HubError>(() => linker.LinkAsync(code["code"].ToString()!, "PC3", "1.0"))).Why);

        await new HubClient(new Uri(account.Hub), account.Token).UnlinkAsync();
        // After unlinking, the first agent's next check-in finds the device Unlinked.
        Assert.IsType<CheckIn.Unlinked>(await agent.CheckInAsync());
    }
}
