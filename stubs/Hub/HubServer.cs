// Stand-in for the print hub: the HTTP calls HubClient makes, the pairing and inbox pages, and an
// MQTT broker that nudges a device when a print comes for it or becomes ready. All state is kept
// in memory.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace LantaLin.Stubs.Hub;

public static class HubServer
{
    /// <summary>The hub on its address and port, with its broker, both on loopback unless told otherwise.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var host = builder.Configuration["host"] ?? "127.0.0.1";
        var port = int.Parse(builder.Configuration["port"] ?? "5080");
        var mqttPort = int.Parse(builder.Configuration["mqtt-port"] ?? "1883");
        builder.WebHost.UseUrls($"http://{host}:{port}");

        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Parse(host)).WithDefaultEndpointPort(mqttPort).Build();
        var broker = new MqttServerFactory().CreateMqttServer(options);
        var hub = new HubState(new Uri($"http://{host}:{port}/"), $"mqtt://{host}:{mqttPort}", broker);
        broker.ValidatingConnectionAsync += check =>
        {
            if (!hub.BrokerLogin(check.UserName, check.Password))
            {
                check.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            }

            return Task.CompletedTask;
        };
        builder.Services.AddHostedService(_ => new BrokerService(broker));

        var app = builder.Build();
        Map(app, hub);
        return app;
    }

    private static void Map(WebApplication app, HubState hub)
    {
        app.MapPost("/api/device/pair", (PairRequest ask) => hub.Pair(ask));
        app.MapPost("/api/device/pair/token", (TokenRequest ask) => hub.PairToken(ask.DeviceCode));
        app.MapGet("/pair", (string? code) => Results.Content(HubState.PairingPage(code ?? "", null), "text/html; charset=utf-8"));
        app.MapPost("/pair", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return hub.Confirm(form["code"].ToString(), form["name"].ToString(), form["handle"].ToString());
        });
        app.MapPost("/api/link-codes", (LinkCodeRequest ask) => hub.GiveLinkCode(ask));
        app.MapPost("/api/device/link", (LinkRequest ask) => hub.Link(ask));
        app.MapPost("/api/device/check", (HttpRequest request, CheckRequest ask) => hub.AsDevice(request, device => hub.Check(device, ask)));
        app.MapPost("/api/device/prints/{id}/claim", (HttpRequest request, string id) => hub.AsDevice(request, device => hub.Claim(device, id)));
        app.MapPost("/api/device/prints/{id}/result", (HttpRequest request, string id, ResultRequest ask) => hub.AsDevice(request, device => hub.Result(device, id, ask)));
        app.MapPost("/api/device/prints/{id}/decide", (HttpRequest request, string id, DecideRequest ask) => hub.AsDevice(request, device => hub.Decide(device, id, ask.Decision)));
        app.MapGet("/api/device/prints/{id}/png", (HttpRequest request, string id) => hub.AsDevice(request, device => hub.Picture(device, id)));
        app.MapDelete("/api/device", (HttpRequest request) => hub.AsDevice(request, hub.Unlink));
        app.MapPost("/api/prints", async (HttpRequest request, string to, string from, string? title, string? printer) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return hub.Send(to, from, title, printer, body.ToArray());
        });
        app.MapGet("/api/prints", () => hub.Prints());
        app.MapGet("/hub", () => Results.Content(hub.Inbox(), "text/html; charset=utf-8"));
    }

    private sealed class BrokerService(MqttServer broker) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellation) => broker.StartAsync();

        public Task StopAsync(CancellationToken cancellation) => broker.StopAsync();
    }
}

public sealed record PairRequest(string Name, string AppVersion, string Platform, string InstallId);
public sealed record TokenRequest(string DeviceCode);
public sealed record LinkCodeRequest(string Handle, string? Name);
public sealed record LinkRequest(string Code, string Name, string AppVersion, string? InstallId);
public sealed record CheckRequest(string AppVersion, List<ListedPrinter>? Printers);
public sealed record ListedPrinter(string Id, string Name, bool Default, bool Virtual, JsonElement? Status);
public sealed record ResultRequest(string Outcome, string? Error);
public sealed record DecideRequest(string Decision);

/// <summary>Who people, devices and prints are, and what became of each print.</summary>
internal sealed class HubState(Uri address, string brokerUrl, MqttServer broker)
{
    private static readonly TimeSpan CodesLast = TimeSpan.FromMinutes(10);

    private readonly Lock gate = new();
    private readonly Dictionary<string, Person> people = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Pairing> pairings = [];
    private readonly List<LinkCode> linkCodes = [];
    private readonly List<Device> devices = [];
    private readonly List<Print> prints = [];

    public IResult Pair(PairRequest ask)
    {
        var pairing = new Pairing(Secret(), Code(), ask.Name, DateTimeOffset.UtcNow + CodesLast);
        using (gate.EnterScope())
        {
            pairings.Add(pairing);
        }

        return Results.Ok(new { pairing.DeviceCode, pairing.UserCode, url = new Uri(address, "pair").AbsoluteUri, expiresIn = (int)CodesLast.TotalSeconds, interval = 5 });
    }

    /// <summary>202 until the code is confirmed, then the linked account, once; 410 once it expired or was used.</summary>
    public IResult PairToken(string deviceCode)
    {
        using (gate.EnterScope())
        {
            var pairing = pairings.FirstOrDefault(each => each.DeviceCode == deviceCode);
            if (pairing is null || pairing.Used || pairing.Expires < DateTimeOffset.UtcNow)
            {
                return Results.Json(new { error = "That code has been used or has run out." }, statusCode: 410);
            }

            if (pairing.ConfirmedBy is not { } person)
            {
                return Results.Json(new { pending = true }, statusCode: 202);
            }

            pairing.Used = true;
            return Results.Ok(Linked(person, pairing.Name));
        }
    }

    public IResult Confirm(string code, string name, string handle)
    {
        using (gate.EnterScope())
        {
            var pairing = pairings.FirstOrDefault(each => string.Equals(each.UserCode, code.Trim(), StringComparison.OrdinalIgnoreCase));
            if (pairing is null || pairing.Used || pairing.Expires < DateTimeOffset.UtcNow || handle.Trim().Length == 0)
            {
                return Results.Content(PairingPage(code, "That code isn't waiting here, or who you are is missing."), "text/html; charset=utf-8", statusCode: 404);
            }

            pairing.ConfirmedBy = PersonLocked(handle.Trim(), name);
            return Results.Content(PairingPage(code, $"Confirmed: {pairing.Name} prints for @{pairing.ConfirmedBy.Handle} now."), "text/html; charset=utf-8");
        }
    }

    public IResult GiveLinkCode(LinkCodeRequest ask)
    {
        using (gate.EnterScope())
        {
            var code = new LinkCode(Code(), PersonLocked(ask.Handle, ask.Name ?? ""), DateTimeOffset.UtcNow + CodesLast);
            linkCodes.Add(code);
            return Results.Ok(new { code = code.Code, expiresIn = (int)CodesLast.TotalSeconds });
        }
    }

    /// <summary>Exchanges a link code for a linked account, once: 410 after, or when it ran out.</summary>
    public IResult Link(LinkRequest ask)
    {
        using (gate.EnterScope())
        {
            var code = linkCodes.FirstOrDefault(each => each.Code == ask.Code);
            if (code is null || code.Used || code.Expires < DateTimeOffset.UtcNow)
            {
                return Results.Json(new { error = "That link has been used or has expired." }, statusCode: 410);
            }

            code.Used = true;
            return Results.Ok(Linked(code.Person, ask.Name));
        }
    }

    /// <summary>Runs <paramref name="call"/> for the device whose token came, or answers 401.</summary>
    public IResult AsDevice(HttpRequest request, Func<Device, IResult> call)
    {
        var token = request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        using (gate.EnterScope())
        {
            return devices.FirstOrDefault(each => each.Token == token && !each.Unlinked) is { } device
                ? call(device)
                : Results.Json(new { error = "This device isn't linked." }, statusCode: 401);
        }
    }

    public IResult Check(Device device, CheckRequest ask)
    {
        device.Printers = ask.Printers ?? device.Printers;
        var others = devices.Where(each => each != device && each.Owner == device.Owner && !each.Unlinked)
            .SelectMany(each => each.Printers.Select(printer => new { name = printer.Name, on = each.Name }));
        return Results.Ok(new
        {
            ready = prints.Where(each => each.State == "ready" && For(each, device)).Select(Shown),
            waiting = prints.Where(each => each.State == "waiting" && For(each, device)).Select(Shown),
            mqtt = Mqtt(device),
            otherPrinters = others,
        });
    }

    /// <summary>The PNG of a ready print, once; 409 after, or while it isn't ready.</summary>
    public IResult Claim(Device device, string id)
    {
        if (Find(device, id) is not { } print)
        {
            return Results.NotFound(new { error = "No such print." });
        }

        if (print.State != "ready")
        {
            return Results.Conflict(new { error = "That print isn't ready." });
        }

        print.State = "claimed";
        print.ClaimedBy = device.Name;
        return Results.Bytes(print.Png, "image/png");
    }

    public IResult Result(Device device, string id, ResultRequest ask)
    {
        if (Find(device, id) is not { } print)
        {
            return Results.NotFound(new { error = "No such print." });
        }

        if (ask.Outcome is not ("printed" or "simulated" or "failed" or "stopped"))
        {
            return Results.BadRequest(new { error = "An outcome is printed, simulated, failed or stopped." });
        }

        (print.State, print.Outcome, print.Error) = ("done", ask.Outcome, ask.Error);
        return Results.Ok(new { });
    }

    /// <summary>Print, deny, always or block a waiting print; answers how many are ready for the device.</summary>
    public IResult Decide(Device device, string id, string decision)
    {
        if (Find(device, id) is not { } print)
        {
            return Results.NotFound(new { error = "No such print." });
        }

        if (print.State != "waiting")
        {
            return Results.Conflict(new { error = "That print isn't waiting any more." });
        }

        var owner = device.Owner;
        var sender = print.From.Handle;
        var touched = decision switch
        {
            "print" or "deny" => [print],
            "always" or "block" when !print.Guest => prints.Where(each => each.Owner == owner && each.State == "waiting" && !each.Guest && each.From.Handle == sender).ToList(),
            _ => (List<Print>?)null,
        };
        if (touched is null)
        {
            return Results.BadRequest(new { error = "A decision is print, deny, always or block; a guest can't be always allowed or blocked." });
        }

        if (decision == "always")
        {
            owner.Always.Add(sender);
        }
        else if (decision == "block")
        {
            owner.Blocked.Add(sender);
        }

        var ready = decision is "print" or "always";
        foreach (var each in touched)
        {
            each.State = ready ? "ready" : "denied";
        }

        if (ready)
        {
            Nudge(owner);
        }

        return Results.Ok(new { ready = prints.Count(each => each.State == "ready" && For(each, device)) });
    }

    public IResult Picture(Device device, string id) =>
        Find(device, id) is { } print ? Results.Bytes(print.Png, "image/png") : Results.NotFound(new { error = "No such print." });

    public IResult Unlink(Device device)
    {
        device.Unlinked = true;
        return Results.Ok(new { });
    }

    /// <summary>
    /// A print for <paramref name="to"/>: ready at once from its owner or a sender the owner always
    /// allows, waiting for approval from anyone else, refused from a blocked sender. A sender the
    /// hub doesn't know is a guest.
    /// </summary>
    public IResult Send(string to, string from, string? title, string? printer, byte[] png)
    {
        if (Rows(png) is not { } rows)
        {
            return Results.BadRequest(new { error = "A print is a 1-bit greyscale PNG, 384 dots wide." });
        }

        Person? owner;
        string id;
        string state;
        using (gate.EnterScope())
        {
            if (!people.TryGetValue(to, out owner))
            {
                return Results.NotFound(new { error = $"Nobody here is called @{to}." });
            }

            if (owner.Blocked.Contains(from))
            {
                return Results.Json(new { error = $"@{to} doesn't take prints from {from}." }, statusCode: 403);
            }

            var named = devices.Where(each => each.Owner == owner && !each.Unlinked)
                .SelectMany(each => each.Printers.Select(listed => ((Device Device, ListedPrinter Printer)?)(each, listed)))
                .FirstOrDefault(each => printer is not null && string.Equals(each!.Value.Printer.Name, printer, StringComparison.OrdinalIgnoreCase));
            if (printer is not null && named is null)
            {
                return Results.NotFound(new { error = $"@{to} has no printer called {printer}." });
            }

            var known = people.TryGetValue(from, out var sender);
            var guest = !known;
            var ready = sender == owner || owner.Always.Contains(from);
            var now = DateTimeOffset.UtcNow;
            var print = new Print(Guid.NewGuid().ToString("N"), owner, png, rows, now)
            {
                From = guest ? new Sender(from, owner.Handle, owner.Handle, true) : new Sender(sender!.Name, sender.Handle, sender.Handle, null),
                Guest = guest,
                Title = title,
                Device = named?.Device,
                PrinterId = named?.Printer.Id,
                PrinterName = named?.Printer.Name,
                State = ready ? "ready" : "waiting",
                Reason = ready ? null : guest ? $"{from} is a guest" : $"{sender!.Name} isn't one of your allowed senders",
            };
            prints.Add(print);
            (id, state) = (print.Id, print.State);
        }

        // A waiting print nudges too: the owner approves it from the device.
        Nudge(owner);
        return Results.Created($"/api/prints/{id}", new { id, state });
    }

    /// <summary>Every print, with what became of it.</summary>
    public IResult Prints()
    {
        using (gate.EnterScope())
        {
            return Results.Ok(prints.Select(each => new
            {
                each.Id,
                to = each.Owner.Handle,
                from = each.From.Name,
                each.Title,
                printer = each.PrinterName,
                each.State,
                each.Outcome,
                each.Error,
                each.ClaimedBy,
            }).ToList());
        }
    }

    /// <summary>The inbox page: every print, newest first, with who sent it, to whom, and what became of it.</summary>
    public string Inbox()
    {
        static string Cell(string? text) => $"<td>{WebUtility.HtmlEncode(text)}</td>";
        using (gate.EnterScope())
        {
            var rows = Enumerable.Reverse(prints).Select(each => "<tr>" + Cell(each.From.Name) + Cell("@" + each.Owner.Handle) + Cell(each.Title)
                + Cell(each.PrinterName) + Cell(each.State == "waiting" ? $"waiting: {each.Reason}" : each.State)
                + Cell(each.Error is null ? each.Outcome : $"{each.Outcome}: {each.Error}") + "</tr>\n");
            return $"""
                <!doctype html><title>Inbox</title>
                <h1>Inbox</h1>
                <table>
                <tr><th>From</th><th>To</th><th>Title</th><th>Printer</th><th>State</th><th>Outcome</th></tr>
                {string.Concat(rows)}</table>
                """;
        }
    }

    public bool BrokerLogin(string username, string password)
    {
        using (gate.EnterScope())
        {
            return devices.Any(each => each.Id == username && each.MqttPassword == password && !each.Unlinked);
        }
    }

    /// <summary>The pairing page: the code, and who is confirming it.</summary>
    public static string PairingPage(string code, string? said) => $"""
        <!doctype html><title>Pair a device</title>
        <h1>Pair a device</h1>
        <p>{WebUtility.HtmlEncode(said ?? "Type the code the device shows, and say who you are.")}</p>
        <form method="post" action="/pair">
        <label>Code <input name="code" value="{WebUtility.HtmlEncode(code)}"></label>
        <label>Your name <input name="name"></label>
        <label>Your handle <input name="handle"></label>
        <button>Confirm</button>
        </form>
        """;

    private object Linked(Person person, string deviceName)
    {
        var device = new Device(Guid.NewGuid().ToString("N")[..12], deviceName, Secret(), person, Secret());
        devices.Add(device);
        return new { token = device.Token, person = new { person.Name, person.Handle, id = person.Handle }, hub = address.AbsoluteUri, mqtt = Mqtt(device) };
    }

    private object Mqtt(Device device) => new { url = brokerUrl, username = device.Id, password = device.MqttPassword, topic = device.Topic };

    private Person PersonLocked(string handle, string name)
    {
        if (!people.TryGetValue(handle, out var person))
        {
            people[handle] = person = new Person(handle, name.Trim().Length > 0 ? name.Trim() : handle);
        }

        return person;
    }

    private Print? Find(Device device, string id) => prints.FirstOrDefault(each => each.Id == id && For(each, device));

    private static bool For(Print print, Device device) => print.Owner == device.Owner && (print.Device is null || print.Device == device);

    private static object Shown(Print print) => new
    {
        print.Id,
        from = new { print.From.Name, print.From.Handle, id = print.From.Id, guest = print.From.Guest },
        print.Rows,
        print.SentAt,
        expiresAt = print.SentAt.AddDays(1),
        printer = print.PrinterId is null ? null : new { id = print.PrinterId, name = print.PrinterName },
        print.Title,
        print.Reason,
    };

    /// <summary>Publishes on the topic of each device a print of <paramref name="owner"/> may go to.</summary>
    private void Nudge(Person owner)
    {
        List<string> topics;
        using (gate.EnterScope())
        {
            topics = [.. devices.Where(each => each.Owner == owner && !each.Unlinked).Select(each => each.Topic)];
        }

        foreach (var topic in topics)
        {
            broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
                new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload("check").Build())).GetAwaiter().GetResult();
        }
    }

    /// <summary>The rows of a 1-bit greyscale PNG 384 dots wide, or null when it isn't one.</summary>
    private static int? Rows(byte[] png) =>
        png.Length > 29 && png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
        && BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)) == 384 && png[24] == 1 && png[25] == 0
            ? (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20))
            : null;

    private static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private static string Code() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

    internal sealed record Person(string Handle, string Name)
    {
        public HashSet<string> Always { get; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> Blocked { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed record Sender(string Name, string Handle, string Id, bool? Guest);

    private sealed record Pairing(string DeviceCode, string UserCode, string Name, DateTimeOffset Expires)
    {
        public Person? ConfirmedBy { get; set; }

        public bool Used { get; set; }
    }

    private sealed record LinkCode(string Code, Person Person, DateTimeOffset Expires)
    {
        public bool Used { get; set; }
    }

    internal sealed record Device(string Id, string Name, string Token, Person Owner, string MqttPassword)
    {
        public List<ListedPrinter> Printers { get; set; } = [];

        public bool Unlinked { get; set; }

        public string Topic => $"devices/{Id}";
    }

    private sealed record Print(string Id, Person Owner, byte[] Png, int Rows, DateTimeOffset SentAt)
    {
        public required Sender From { get; init; }

        public bool Guest { get; init; }

        public string? Title { get; init; }

        public Device? Device { get; init; }

        public string? PrinterId { get; init; }

        public string? PrinterName { get; init; }

        public required string State { get; set; }

        public string? Reason { get; init; }

        public string? Outcome { get; set; }

        public string? Error { get; set; }

        public string? ClaimedBy { get; set; }
    }
}
