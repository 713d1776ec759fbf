using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LantaLin.Core.Hub;

/// <summary>The things a hub answers to: one device, one account, and what has been queued for it.</summary>
/// <remarks>
/// Answers are JSON, and so is what is sent, except for a preview. Any answer that is not a success is thrown as a
/// <see cref="HubError"/>.
/// </remarks>
public sealed class HubClient
{
    /// <summary>The device's token, if it has one — a pairing device has not.</summary>
    string? _token;

    readonly IHubTransport _transport;

    public const string Platform = "windows";

    /// <param name="hub">The address the hub can be reached at.</param>
    /// <param name="token">The token of a device already linked; a pairing device has none.</param>
    /// <param name="transport">How requests are sent; the shared HTTP transport if none is given.</param>
    public HubClient(Uri hub, string? token = null, IHubTransport? transport = null)
    {
        _token = token;
        _transport = transport ?? HttpHubTransport.Shared;
        Hub = hub;
    }

    /// <summary>The address the hub can be reached at.</summary>
    public Uri Hub { get; }

    public async Task<HubLinked> LinkAsync(string code, string name, string appVersion, string? installId = null, CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["code"] = code, ["name"] = name, ["appVersion"] = appVersion };
        if (installId != null) body["installId"] = installId;

        Answer response = await AnswerAsync(HttpMethod.Post, "api/device/link", body, expiredMeans: HubError.LinkExpired, cancellation);
        return Decode<HubLinked>(response.Data);
    }

    public async Task<HubPairingCode> PairAsync(string name, string appVersion, string installId, CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["name"] = name, ["appVersion"] = appVersion, ["platform"] = Platform, ["installId"] = installId };

        Answer response = await AnswerAsync(HttpMethod.Post, "api/device/pair", body, expiredMeans: null, cancellation);
        HubPairingCode code = Decode<HubPairingCode>(response.Data);

        // An answer missing either code, or with no time left to run, cannot start a pairing, so
        // it is treated like one that could not be read.
        if (code.DeviceCode.Length == 0 || code.UserCode.Length == 0 || code.ExpiresIn <= 0) throw HubError.Unreachable("an answer without a code");
        return code;
    }

    /// <returns><c>null</c> while it is still waiting to be confirmed.</returns>
    public async Task<HubLinked?> PairTokenAsync(string deviceCode, CancellationToken cancellation = default)
    {
        Answer response = await AnswerAsync(HttpMethod.Post, "api/device/pair/token", new JsonObject { ["deviceCode"] = deviceCode }, expiredMeans: HubError.PairingExpired, cancellation);
        // Any other success carries the linked account; 202 means the person has not confirmed the
        // code yet.
        return response.Status == 202 ? null : Decode<HubLinked>(response.Data);
    }

    public async Task<HubCheck> CheckAsync(string appVersion, IReadOnlyList<HubListedPrinter>? printers = null, CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["appVersion"] = appVersion };
        // Without printers the key is left out entirely, which differs from sending an empty list.
        if (printers != null) body["printers"] = new JsonArray([.. printers.Select(printer => printer.Fields())]);

        Answer response = await AnswerAsync(HttpMethod.Post, "api/device/check", body, expiredMeans: null, cancellation);
        // MovedTo is set from Hub and the address that really answered, so redirects the transport
        // followed are not lost.
        return Decode<HubCheck>(response.Data) with { MovedTo = HubRedirect.Moved(Hub, response.From) };
    }

    public async Task<byte[]> ClaimAsync(string id, CancellationToken cancellation = default)
    {
        // The answer is handed back as raw bytes, not decoded as JSON.
        Answer response = await AnswerAsync(HttpMethod.Post, $"api/device/prints/{Uri.EscapeDataString(id)}/claim", null, null, cancellation);
        return response.Data;
    }

    public async Task ReportAsync(string id, HubOutcome outcome, string? error = null, CancellationToken cancellation = default)
    {
        JsonObject body = new() { ["outcome"] = Wire(outcome) };
        if (error != null) body["error"] = error;

        await AnswerAsync(HttpMethod.Post, $"api/device/prints/{Uri.EscapeDataString(id)}/result", body, null, cancellation);
    }

    public async Task<int> DecideAsync(string id, HubDecision decision, CancellationToken cancellation = default)
    {
        Answer response = await AnswerAsync(HttpMethod.Post, $"api/device/prints/{Uri.EscapeDataString(id)}/decide", new JsonObject { ["decision"] = Wire(decision) }, null, cancellation);
        return Decode<Decided>(response.Data).Ready;
    }

    /// <returns>The encoded image of the print.</returns>
    public async Task<byte[]> PreviewAsync(string id, CancellationToken cancellation = default)
    {
        Answer response = await AnswerAsync(HttpMethod.Get, $"api/device/prints/{Uri.EscapeDataString(id)}/png", null, null, cancellation);
        return response.Data;
    }

    public async Task UnlinkAsync(CancellationToken cancellation = default)
    {
        await AnswerAsync(HttpMethod.Delete, "api/device", null, null, cancellation);
    }

    /// <param name="expiredMeans">What an answer of 410 means for this call; without it, it is refused like any other.</param>
    async Task<Answer> AnswerAsync(HttpMethod method, string path, JsonObject? body, Func<HubError>? expiredMeans, CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(method, new Uri(Hub.AbsoluteUri.TrimEnd('/') + "/" + path));
        // A pairing device has no token, so it sends no Authorization header at all.
        if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        byte[] data;
        HttpResponseMessage response;

        try
        {
            response = await _transport.SendAsync(request, cancellation);
            // Reading the body is inside the try, so a failure partway through it is also reported
            // as unreachable; the response is let go first, as nothing below will dispose it.
            try
            {
                data = await response.Content.ReadAsByteArrayAsync(cancellation);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        catch (HubError)
        {
            // A HubError from the transport passes through as it is, instead of being wrapped
            // again as unreachable.
            throw;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only the caller's own cancellation comes out as a cancellation; any other is taken
            // as the transport's timeout.
            throw;
        }
        catch (Exception failure)
        {
            throw HubError.Unreachable(
                failure is OperationCanceledException
                    ? $"no answer in {HttpHubTransport.Timeout.TotalSeconds:0} seconds"
                    : failure.Message,
                failure);
        }

        // The body is already read, so the response can be disposed on every path, including
        // success.
        using (response)
        {
            int status = (int)response.StatusCode;
            // Any 2xx counts as success, 202 included; callers that care tell them apart by
            // Status.
            if (status is >= 200 and < 300) return new Answer(status, data, response.RequestMessage?.RequestUri);

            // 401 and 409 mean the same for every call; 410 depends on the call, and otherwise
            // falls back to the hub's own error text or the bare status.
            HubError error = status switch
            {
                (int)HttpStatusCode.Unauthorized => HubError.Unlinked(),
                (int)HttpStatusCode.Conflict     => HubError.Gone(),
                _                                => status == (int)HttpStatusCode.Gone && expiredMeans != null
                                                        ? expiredMeans()
                                                        : HubError.Refused(status, ErrorIn(data) ?? $"The hub answered {status}."),
            };
            throw error;
        }
    }

    /// <returns>The <c>error</c> of a JSON answer, or <c>null</c> if it has none.</returns>
    static string? ErrorIn(byte[] data)
    {
        try
        {
            // Empty data, JSON null, a non-object, or an error that is not a string all give null.
            return JsonNode.Parse(data) is JsonObject answer && answer["error"] is JsonValue error && error.TryGetValue(out string? message) ? message : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <exception cref="HubError">When the answer cannot be read.</exception>
    internal static T Decode<T>(byte[] data)
    {
        try
        {
            // A body of JSON null decodes to null and is refused the same way as malformed JSON.
            return JsonSerializer.Deserialize<T>(data, Json) ?? throw HubError.Unreachable("an answer it couldn't read");
        }
        catch (JsonException failure)
        {
            throw HubError.Unreachable("an answer it couldn't read", failure);
        }
    }

    /// <summary>
    /// Every value other than the three named ones is sent as "stopped".
    /// </summary>
    static string Wire(HubOutcome outcome) => outcome switch
    {
        HubOutcome.Printed   => "printed",
        HubOutcome.Simulated => "simulated",
        HubOutcome.Failed    => "failed",
        _                    => "stopped",
    };

    /// <summary>
    /// Every value other than the three named ones is sent as "block".
    /// </summary>
    static string Wire(HubDecision decision) => decision switch
    {
        HubDecision.Print  => "print",
        HubDecision.Deny   => "deny",
        HubDecision.Always => "always",
        _                  => "block",
    };

    /// <summary>How the hub's answers are read.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations        = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Ready has no default, so with the options above an answer without it fails to decode.
    /// </summary>
    sealed record Decided(int Ready);

    /// <summary>An answer of the hub.</summary>
    /// <param name="From">
    /// Where it has really been answered from, after any redirects (see <see cref="HubRedirect"/>).
    /// </param>
    readonly record struct Answer(int Status, byte[] Data, Uri? From);
}
