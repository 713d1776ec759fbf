namespace LantaLin.Core.Hub;

/// <summary>A device waiting for a person to confirm its pairing code at the hub.</summary>
public sealed class HubPairing
{
    readonly HubClient _client;
    readonly TimeProvider _time;

    /// <summary>The code the device asks about.</summary>
    readonly string _deviceCode;

    HubPairing(HubClient client, TimeProvider time, HubPairingCode code)
    {
        _client = client;
        _time = time;

        _deviceCode = code.DeviceCode;
        UserCode    = code.UserCode;
        Url         = new Uri(code.Url);
        // Expiry is counted on the device's clock from when the answer is handled, e.g. ExpiresIn
        // 600 gives now plus ten minutes.
        ExpiresAt   = time.GetUtcNow() + TimeSpan.FromSeconds(code.ExpiresIn);

        // Never ask more often than the least interval, whatever the hub suggests.
        TimeSpan suggested = TimeSpan.FromSeconds(code.Interval);
        // For example, a suggested 2 seconds or 0 becomes 5; a suggested 8 stays 8.
        Interval = suggested < LeastInterval ? LeastInterval : suggested;
    }

    /// <summary>The code the person enters on the hub's pairing page.</summary>
    public string UserCode { get; }

    /// <summary>The hub's pairing page.</summary>
    public Uri Url { get; }

    /// <summary>The pairing page with <see cref="UserCode"/> already filled in (for a QR code).</summary>
    public Uri Page => new UriBuilder(Url) { Query = $"code={Uri.EscapeDataString(UserCode)}" }.Uri;

    /// <summary>When the code expires.</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>How long to wait between two questions to the hub.</summary>
    public TimeSpan Interval { get; }

    /// <summary>Why the latest question to the hub failed, or <c>null</c> if it did not.</summary>
    public string? Problem { get; private set; }

    /// <summary>Raised when <see cref="Problem"/> changes.</summary>
    public event Action<string?>? ProblemChanged;

    public static async Task<HubPairing> StartAsync(HubClient client, string name, string appVersion, string installId, TimeProvider? time = null, CancellationToken cancellation = default)
    {
        HubPairingCode code = await client.PairAsync(name, appVersion, installId, cancellation);
        return new HubPairing(client, time ?? TimeProvider.System, code);
    }

    public async Task<Outcome> WaitAsync(CancellationToken cancellation = default)
    {
        while (true)
        {
            try
            {
                // The wait comes before the question, so the first question is asked one interval
                // after the start.
                await Task.Delay(Interval, _time, cancellation);
                cancellation.ThrowIfCancellationRequested();

                HubLinked? account = await _client.PairTokenAsync(_deviceCode, cancellation);
                // Any successful answer, pending included, clears an earlier problem.
                SetProblem(null);

                // A pending answer keeps the loop going; the local expiry is checked only after a
                // failed question.
                if (account != null) return new Outcome.Linked(account);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Other cancellations do not reach here, since the client turns them into
                // HubError.
                return new Outcome.Cancelled();
            }
            catch (HubError error) when (error.Why == HubError.Reason.PairingExpired)
            {
                return new Outcome.Expired();
            }
            catch (HubError failure)
            {
                // A failing question does not end the wait; the next one may succeed.
                SetProblem(failure.Message);

                // A hub that cannot be asked cannot say the code expired, so the time is counted here.
                if (_time.GetUtcNow() >= ExpiresAt) return new Outcome.Expired();
            }
        }
    }

    void SetProblem(string? problem)
    {
        // Repeating the same failure message raises the event only once.
        if (problem == Problem) return;

        Problem = problem;
        ProblemChanged?.Invoke(problem);
    }

    /// <summary>The shortest wait between two questions to the hub.</summary>
    public static readonly TimeSpan LeastInterval = TimeSpan.FromSeconds(5);
    
    /// <summary>How a wait ended.</summary>
    public abstract record Outcome
    {
        /// <summary>The code was confirmed, and the device is linked.</summary>
        public sealed record Linked(HubLinked Account) : Outcome;

        /// <summary>The code expired before it was confirmed.</summary>
        public sealed record Expired : Outcome;

        /// <summary>The wait was cancelled.</summary>
        public sealed record Cancelled : Outcome;
    }
}
