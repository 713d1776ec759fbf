using System.Net;
using System.Text;
using LantaLin.Core.Hub;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

namespace LantaLin.Tests.Core;

/// <summary>A transport that answers each request from a table of paths, and keeps what was sent.</summary>
sealed class FakeTransport(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : IHubTransport
{
    public List<(string Method, string Path, string Body)> Sent { get; } = [];

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellation);
        lock (Sent) Sent.Add((request.Method.Method, request.RequestUri!.AbsolutePath, body));
        var response = answer(request, body);
        response.RequestMessage ??= request;
        return response;
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
}

/// <summary>An IHubPrinter that keeps the jobs it is handed, with a state per printer.</summary>
sealed class FakePrinter : IHubPrinter
{
    public List<PrintJob> Printed { get; } = [];
    public Dictionary<string, HubPrinterState> States { get; } = [];
    public Exception? Fails { get; set; }

    public Task<IReadOnlyList<HubListedPrinter>> PrintersAsync() =>
        Task.FromResult<IReadOnlyList<HubListedPrinter>>([new HubListedPrinter("p1", "Desk", true)]);

    public Task<HubPrinterState> StateAsync(string printer) =>
        Task.FromResult(States.GetValueOrDefault(printer ?? "", HubPrinterState.Ready));

    public Task<PrintOutcome> PrintAsync(PrintJob job, CancellationToken cancellation)
    {
        if (Fails is { } failure) throw failure;
        Printed.Add(job);
        return Task.FromResult(PrintOutcome.Printed);
    }
}

static class Pictures
{
    /// <summary>A print of <paramref name="rows"/> rows with a diagonal, so no row is blank.</summary>
    public static IReadOnlyList<Scanline> Rows(int rows, int shift = 0) =>
        [.. Enumerable.Range(0, rows).Select(row => new Scanline(dot => dot == (row + shift) % Scanline.Dots))];
}
