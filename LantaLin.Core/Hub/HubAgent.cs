/*
 * Runs a background check-in loop against the hub. Each pass asks the server what is waiting,
 * claims and prints ready jobs through the printer abstraction, then sleeps for an interval that
 * backs off after failures. A broker listener, started from details a check-in returns, feeds
 * events that cut a sleep short and switch the agent between the short polling interval and the
 * long listening one. Shared state (the run's token source, the current sleep, the nudged and
 * listening flags, the current listener) is read and written under one lock. Two semaphores keep
 * check-ins and listener changes from overlapping. Start begins the loop, and StopAsync cancels it
 * and drops the listener.
 */
using System.Threading.Channels;
using LantaLin.Core.Printing;

namespace LantaLin.Core.Hub;

public sealed class HubAgent {
    private readonly Lock gate = new();
    private readonly HubClient client;
    private readonly IHubPrinter printer;
    private readonly string appVersion;
    private readonly TimeSpan interval;
    private readonly TimeSpan listeningInterval;
    private readonly TimeSpan minimumGap;
    private readonly TimeSpan maximumBackoff;
    private readonly Func<HubMqtt, IHubNudges> makeNudges;
    private readonly Func<CheckIn, Task> onCheckIn;
    private readonly Func<bool, Task> onListening;
    private readonly Func<HubEvent, Task> onEvent;
    private readonly TimeProvider time;

    private CancellationTokenSource? stopping;
    private CancellationTokenSource? sleeper;
    /// <summary>
    /// Set by Nudge and consumed by PauseAsync, so a nudge that arrives while a check-in is running
    /// still skips the next sleep instead of being lost.
    /// </summary>
    private bool nudged;
    /// <summary>
    /// True while the broker reports it is listening; Wait then gives listeningInterval rather than
    /// interval for a pass without failures.
    /// </summary>
    private bool listening;
    private Listener? nudges;
    private readonly SemaphoreSlim checkingIn = new(1, 1);
    private readonly SemaphoreSlim listenGate = new(1, 1);
    /// <summary>
    /// Print ids listed by the previous check-in, used to tell which waiting prints are new.
    /// </summary>
    private HashSet<string> knownWaiting = [];

    public HubAgent(HubClient client, IHubPrinter printer, string appVersion,
        TimeSpan? interval = null, TimeSpan? listeningInterval = null,
        TimeSpan? minimumGap = null, TimeSpan? maximumBackoff = null,
        Func<HubMqtt, IHubNudges>? makeNudges = null, Func<CheckIn, Task>? onCheckIn = null,
        Func<bool, Task>? onListening = null, Func<HubEvent, Task>? onEvent = null,
        TimeProvider? time = null) {
        this.client = client;
        this.printer = printer;
        this.appVersion = appVersion;
        this.interval = interval ?? TimeSpan.FromMinutes(1);
        this.listeningInterval = listeningInterval ?? TimeSpan.FromHours(1);
        this.minimumGap = minimumGap ?? TimeSpan.FromSeconds(5);
        this.maximumBackoff = maximumBackoff ?? TimeSpan.FromMinutes(15);
        this.makeNudges = makeNudges ?? (
            (settings) => new MqttNudges(settings));
        this.onCheckIn = onCheckIn ?? (_ => Task.CompletedTask);
        this.onListening = onListening ?? (_ => Task.CompletedTask);
        this.onEvent = onEvent ?? (_ => Task.CompletedTask);
        this.time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Gives the full pause for a pass, measured from its start. With no failures it is the
    /// listening or normal interval. Otherwise it doubles per failure, with the exponent held at 10
    /// and the result capped. With a one-minute interval, 3 failures give 8 minutes, and 4 give 16,
    /// which is cut to the default 15-minute cap.
    /// </summary>
    internal TimeSpan Wait(int failures, bool listening) {
        if (failures == 0)
            return listening ? listeningInterval : interval;

        var delay = interval * (1 << Math.Min(failures, 10));
        return delay < maximumBackoff ? delay : maximumBackoff;
    }

    public void Start() {
        CancellationTokenSource stop;
        using (gate.EnterScope()) {
            // A non-null source means a loop is already running, so a second Start does nothing.
            if (stopping is not null)
                return;

            stop = new CancellationTokenSource();
            stopping = stop;
            _ = Task.Run(() => RunAsync(stop.Token));
        }
    }

    private async Task RunAsync(CancellationToken stop) {
        try {
            var failures = 0;
            while (!stop.IsCancellationRequested) {
                var started = time.GetTimestamp();
                var result = await CheckInAsync(stop);
                await onCheckIn(result);

                // An unlinked or moved hub ends the loop for good, and the broker listener is
                // dropped along with it.
                if (result is CheckIn.Unlinked or CheckIn.Moved) {
                    await ListenAsync(null, CancellationToken.None);
                    return;
                }

                // Any result other than Failed resets the backoff count.
                failures = result is CheckIn.Failed ? failures + 1 : 0;
                await PauseAsync(started, failures, stop);

                // Even when a nudge cuts the pause short, passes start at least minimumGap apart,
                // so a burst of nudges cannot drive check-ins back to back.
                var elapsed = time.GetElapsedTime(started);
                if (elapsed < minimumGap)
                    await Task.Delay(minimumGap - elapsed, time, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally {
            using (gate.EnterScope()) {
                // Clears the field only if it still belongs to this run; a StopAsync followed by
                // Start may already have installed a newer source that must survive.
                if (stopping?.Token == stop)
                    stopping = null;
            }
        }
    }

    private async Task PauseAsync(long started, int failures, CancellationToken stop) {
        while (!stop.IsCancellationRequested) {
            TimeSpan wait;
            CancellationTokenSource sleep;

            using (gate.EnterScope()) {
                // A pending nudge ends the pause at once and is consumed, so it causes only one
                // early pass.
                if (nudged) {
                    nudged = false;
                    return;
                }

                // The wait counts from the pass's start, so time spent checking in is subtracted.
                // It is recomputed on every turn because the listening flag may have changed.
                wait = Wait(failures, listening) - time.GetElapsedTime(started);
                if (wait <= TimeSpan.Zero)
                    return;

                // The linked source is published as sleeper so Nudge, StopAsync and a NotListening
                // event can cancel this one sleep; cancelling stop ends it too.
                sleep = CancellationTokenSource.CreateLinkedTokenSource(stop);
                sleeper = sleep;
            }

            // A cancelled sleep is expected: the loop then re-checks the nudge flag and the
            // remaining wait.
            try { await Task.Delay(wait, time, sleep.Token); }
            catch (OperationCanceledException) { }

            using (gate.EnterScope()) {
                // Another pause may have replaced the field already, so only this pause's own
                // source is cleared.
                if (sleeper == sleep)
                    sleeper = null;
            }

            sleep.Dispose();
        }
    }

    public async Task StopAsync() {
        using (gate.EnterScope()) {
            stopping?.Cancel();
            sleeper?.Cancel();
            stopping = null;
        }

        // The listener is dropped after the loop is cancelled, so a stopped agent stops reacting
        // to broker events.
        await ListenAsync(null, CancellationToken.None);
    }

    /// <summary>Wakes the agent because something may be waiting now.</summary>
    public void Nudge() {
        using (gate.EnterScope()) {
            nudged = true;
            sleeper?.Cancel();
        }
    }

    /// <summary>Subscribes when a check-in names fresh broker details, until settings change.</summary>
    private async Task ListenAsync(HubMqtt? settings, CancellationToken stop) {
        // Waits without a token so a teardown is never skipped because the caller was cancelled;
        // the semaphore keeps two callers from swapping the listener at once.
        await listenGate.WaitAsync(CancellationToken.None);
        try {
            // A cancelled check-in turns into a teardown rather than a subscription.
            if (stop.IsCancellationRequested)
                settings = null;

            Listener? old;
            using (gate.EnterScope()) {
                // Equal broker details leave the running listener in place, and null with no
                // listener returns here too.
                if (Equals(settings, nudges?.Settings))
                    return;

                old = nudges;
                nudges = null;
            }

            if (old is not null) {
                // The old source is stopped and its reader cancelled. HandleAsync also ignores
                // anything it still delivers, because nudges no longer points at it.
                old.Source.Stop();
                old.Reading.Cancel();
                await SetListeningAsync(false);
            }

            if (settings is null)
                return;

            var created = new Listener(settings, makeNudges(settings));
            var events = created.Source.Start();
            // The listener is published before its reader starts, so HandleAsync's identity check
            // accepts its first event.
            using (gate.EnterScope())
                nudges = created;

            _ = Task.Run(() => ReadAsync(created, events));
        }
        finally {
            listenGate.Release();
        }
    }

    private async Task ReadAsync(Listener listener, ChannelReader<NudgeEvent> events) {
        try {
            await foreach (var nudge in events.ReadAllAsync(listener.Reading.Token))
                await HandleAsync(listener, nudge);
        }
        catch (OperationCanceledException) { }
    }

    private async Task HandleAsync(Listener from, NudgeEvent nudge) {
        using (gate.EnterScope()) {
            // Events from a listener that has since been replaced are dropped.
            if (!ReferenceEquals(nudges, from))
                return;
        }

        switch (nudge) {
            case NudgeEvent.Nudge:
                Nudge();
                break;

            case NudgeEvent.Listening:
                // Going live triggers an immediate check-in; the pauses after it use the long
                // listening interval.
                await SetListeningAsync(true);
                Nudge();
                break;

            case NudgeEvent.NotListening:
                await SetListeningAsync(false);
                // Cancelling the sleep without setting nudged makes PauseAsync recompute its wait
                // with the shorter interval, ending the pause at once if that much time has
                // already passed.
                using (gate.EnterScope())
                    sleeper?.Cancel();
                break;
        }
    }

    private async Task SetListeningAsync(bool now) {
        using (gate.EnterScope()) {
            // The callback fires only on a real change, and outside the lock.
            if (listening == now)
                return;

            listening = now;
        }

        await onListening(now);
    }

    /// <summary>One explicit check-in; concurrent calls run in turn.</summary>
    public async Task<CheckIn> CheckInAsync(CancellationToken cancellation = default) {
        // The loop and explicit callers share this semaphore, so check-ins never overlap and
        // knownWaiting is never updated by two at once.
        await checkingIn.WaitAsync(cancellation);
        try {
            return await CheckInOnceAsync(cancellation);
        }
        finally {
            checkingIn.Release();
        }
    }

    /// <summary>
    /// Claims and prints whatever the server has waiting. Every setback becomes a value so the
    /// caller decides what each one means.
    /// </summary>
    private async Task<CheckIn> CheckInOnceAsync(CancellationToken cancellation) {
        IReadOnlyList<LantaLin.Core.Protocol.Scanline> rows;

        HubCheck check;
        try {
            check = await client.CheckAsync(appVersion, await printer.PrintersAsync(), cancellation);
        }
        catch (HubError e) when (e.Why is HubError.Reason.Unlinked) {
            return new CheckIn.Unlinked();
        }
        catch (HubError e) {
            return new CheckIn.Failed(e.Message);
        }

        if (check.MovedTo is { } moved)
            return new CheckIn.Moved(moved);

        // Each successful check-in hands the current broker details to ListenAsync, which starts,
        // replaces or keeps the listener.
        await ListenAsync(check.Mqtt, cancellation);

        // A print counts as arrived if the previous check-in did not list it. The set is replaced,
        // not merged: after {a, b}, a list of {b, c} reports only c, and an id that drops out and
        // returns counts as new again.
        var arrived = check.Waiting.Where(print => !knownWaiting.Contains(print.Id)).ToList();
        knownWaiting = check.Waiting.Select(print => print.Id).ToHashSet();

        await onEvent(new HubEvent.Waiting(check.Waiting, arrived));
        if (check.OtherPrinters is { } others)
            await onEvent(new HubEvent.OtherPrinters(others));

        var printed = 0;
        var left = 0;
        // Printer ids blamed for a failed print; later prints for them are counted as left without
        // trying. A print with no printer uses the empty string as its key.
        var failing = new HashSet<string>();
        foreach (var print in check.Ready) {
            var printerId = print.Printer?.Id;
            if (failing.Contains(printerId ?? "")) {
                left++;
                continue;
            }

            var state = await printer.StateAsync(printerId);
            // A printer that can't print now leaves the job on the server for a later pass.
            if (state == HubPrinterState.NotNow) {
                left++;
                continue;
            }

            byte[] picture;
            try {
                // The job is claimed before the Gone check, so a print for a missing printer is
                // still taken and then reported as stopped.
                picture = await client.ClaimAsync(print.Id, cancellation);
            }
            catch (HubError e) when (e.Why is HubError.Reason.Gone) {
                // A print the server reports as gone is skipped and not counted as left.
                continue;
            }
            catch (HubError e) when (e.Why is HubError.Reason.Unlinked) {
                // An unlinked hub or any other claim error abandons the rest of the pass, and the
                // counts gathered so far are not returned.
                return new CheckIn.Unlinked();
            }
            catch (HubError e) {
                return new CheckIn.Failed(e.Message);
            }

            if (state == HubPrinterState.Gone) {
                await ReportAsync(print.Id, HubOutcome.Stopped,
                    $"This PC no longer has a printer called {print.Printer?.Name ?? "its printer"}.");
                continue;
            }

            // A picture that won't decode as a one-bit PNG is reported as failed, and the loop
            // moves on.
            try { rows = OneBitPng.Rows(picture); }
            catch (FormatException) {
                await ReportAsync(print.Id, HubOutcome.Failed, "The PC couldn't read the print's picture.");
                continue;
            }

            var job = new PrintJob(print.Title ?? "Print", rows, PrintSource.Hub,
                            print.Sender, printerId);

            try {
                var outcome = await printer.PrintAsync(job, cancellation);
                var simulated = outcome == PrintOutcome.Simulated;
                await ReportAsync(print.Id, simulated ? HubOutcome.Simulated : HubOutcome.Printed);
                printed++;
                await onEvent(new HubEvent.Printed(print, simulated));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                // Cancellation of the pass propagates instead of being reported as a print
                // failure.
                throw;
            }
            catch (Exception e) {
                await ReportAsync(print.Id, HubOutcome.Failed, e.Message);

                // The job is the problem, not the printer: the next one may be fine.
                if (e is not PrintFailure { IsInvalidJob: true }) {
                    failing.Add(printerId ?? "");
                    left++;
                }
            }
        }

        // left counts ready prints that were deferred or blamed on their printer. Gone claims,
        // unreadable pictures, missing printers and invalid jobs appear in neither count.
        return new CheckIn.Done(printed, left, check.Waiting.Count);
    }

    public async Task DecideAsync(string id, HubDecision decision, CancellationToken cancellation = default) {
        await client.DecideAsync(id, decision, cancellation);
        // Nudging after a decision makes the loop check in soon, without waiting out the interval.
        Nudge();
    }

    public Task<byte[]> PreviewAsync(string id, CancellationToken cancellation = default) =>
        client.PreviewAsync(id, cancellation);

    /// <summary>
    /// Reports the outcome without letting a network blip turn a job that printed fine into a
    /// failure.
    /// </summary>
    private async Task ReportAsync(string id, HubOutcome outcome, string? error = null) {
        // An uncancellable token lets the report go out even while the pass's own token is being
        // cancelled.
        try { await client.ReportAsync(id, outcome, error, CancellationToken.None); }
        catch (HubError) { }
    }

    /// <summary>One broker this agent listens through, and the source it was read from.</summary>
    private sealed class Listener(HubMqtt settings, IHubNudges source) {
        public HubMqtt Settings { get; } = settings;
        public IHubNudges Source { get; } = source;
        /// <summary>
        /// Cancelled when this listener is replaced, which ends its ReadAsync loop.
        /// </summary>
        public CancellationTokenSource Reading { get; } = new();
    }
}
