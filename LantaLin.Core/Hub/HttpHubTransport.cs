using System.Net.Http.Headers;

namespace LantaLin.Core.Hub;

/// <summary>
/// The hub's single outbound HTTP path, following redirects itself up to a bounded number of moves.
/// </summary>
public sealed class HttpHubTransport : IHubTransport {
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    public static HttpHubTransport Shared { get; } = new();
    private const int MostMoves = 5;

    private readonly HttpClient http;

    /// <summary>
    /// Automatic redirects are off so the loop below follows them and counts the moves.
    /// </summary>
    public HttpHubTransport(HttpMessageHandler? handler = null) =>
        http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout };

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
        // Field readers consume Content, so the transport copies replays from these bytes.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellation);
        var current = request;
        var moves = 0;
        while (true) {
            var response = await http.SendAsync(current, cancellation);
            var status = (int)response.StatusCode;
            // After 5 followed moves, a sixth redirect response goes back to the caller as it is.
            // Each of the up to 6 sends has its own 30 second timeout.
            if (status is < 300 or >= 400 || moves == MostMoves)
                return response;

            var proposed = HubRedirect.Proposed(current, response, body);
            var next = proposed is null ? null : HubRedirect.Follow(request, proposed, status);
            // If a redirect is refused, the unused proposal is disposed and the redirect response
            // itself is returned.
            if (next is null) {
                proposed?.Dispose();
                return response;
            }

            // The caller only ever gets, and owns, the final response.
            response.Dispose();
            current = next;
            moves++;
        }
    }
}
