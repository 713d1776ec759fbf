using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using LantaLin.Core.Hub;
using LantaLin.Core.Ports;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;
using Windows.Devices.Bluetooth;

namespace LantaLin.Bluetooth;

// One printer the hub keeps connected, reconnecting on its own when Windows loses the link
// (GattLink).
//
// The printer speaks when spoken to: a status packet (A1) answers a status request, AA says a
// print has ended, and AE reports its buffer filling or emptying. So a connection nobody asks
// from reports nothing, and the keeping asks it for its status from time to time.
internal sealed class PrinterConnection : IDisposable
{
    // How fast the rows go out while the buffer is filling anyway.
    private const double RowsPerSecond = 400.0;

    // A shorter wait is not worth a delay of its own.
    private static readonly TimeSpan ShortestWait = TimeSpan.FromMilliseconds(16);

    // A status reading older than this is not trusted to say how the printer is now.
    private static readonly TimeSpan FreshStatus = TimeSpan.FromMinutes(2);

    // Straight after a print has ended, a status can still report a problem: one reported
    // within this long is ignored.
    private static readonly TimeSpan FalseProblems = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan ReconnectGrace = TimeSpan.FromSeconds(5);

    private readonly ConnectionHooks hooks;
    /// <summary>
    /// One step on the link at a time: opening, reading its services again, tending, feeding and
    /// printing all hold this. The keeping skips its pass while it is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the fields below. Nothing is awaited while it is held.
    /// </summary>
    private readonly Lock state = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// One awaited answer for each reply command byte. A newer ask for the same reply takes the
    /// place of an older one, which then times out.
    /// </summary>
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> waiting = new();

    private volatile string name;
    private volatile int intensity;

    private GattLink? link;
    private bool connected;
    private bool connecting;

    // Windows connected it again by itself, and its services have to be read again.
    private bool stale;
    private bool dropped;
    private bool keeping;
    private bool disposed;

    // Asked to be checked soon: try now instead of waiting out the delay.
    private bool checkNow;
    private DateTimeOffset? droppedAt;
    private DateTimeOffset? heardSince;
    private DateTimeOffset? heardLast;
    private DateTimeOffset? triedOpen;
    private DateTimeOffset? askedStatus;
    private BluetoothAddressType? addressType;

    // Requests that have gone out since the printer was last heard to answer one.
    private int unanswered;

    private PrinterStatus? status;
    private DateTimeOffset? readAt;
    private bool printing;

    // A print is waiting for the printer to say it has ended.
    private bool awaitingEnd;
    private PrintEnd? printEnd;

    // The status from straight after a print can still say that it ended in problems.
    private DateTimeOffset problemsIgnoredUntil;

    // Written from the link's receive thread (how many times the printer said its buffer is
    // full; when it last did) and read by the thread sending the rows.
    private long lastFull;
    private int fullCount;
    private int emptiedCount;

    public PrinterConnection(string id, ulong address, string name, int intensity, ConnectionHooks hooks)
    {
        Id = id;
        Address = address;
        this.name = name;
        this.intensity = intensity;
        this.hooks = hooks;
    }

    public string Id { get; }
    public ulong Address { get; }

    public string Name
    {
        get => name;
        set => name = value;
    }

    public int Intensity
    {
        get => intensity;
        set => intensity = value;
    }

    public PrinterLink Link
    {
        get
        {
            using (state.EnterScope())
            {
                return LinkLocked();
            }
        }
    }

    private PrinterLink LinkLocked()
    {
        // Called with the state lock held. Connected comes first; otherwise it is Connecting while
        // opening or stale.
        return !connected ? connecting || stale ? PrinterLink.Connecting : PrinterLink.Off : PrinterLink.Connected;
    }

    public bool IsConnected
    {
        get
        {
            using (state.EnterScope())
            {
                return connected && link is not null;
            }
        }
    }

    private bool IsStale
    {
        get
        {
            using (state.EnterScope())
            {
                return stale && link is not null;
            }
        }
    }

    public bool IsPrinting
    {
        get
        {
            using (state.EnterScope())
            {
                return printing;
            }
        }
    }

    public bool WantsHearing
    {
        get
        {
            using (state.EnterScope())
            {
                return !connected && !connecting && !stale && !disposed;
            }
        }
    }

    public bool CanPrintNow
    {
        get
        {
            using (state.EnterScope())
            {
                // A printer with no status reading yet counts as able to print.
                return connected && !printing && status?.Problem is not PrinterProblem.NoPaper;
            }
        }
    }

    public StatusReading? Reading
    {
        get
        {
            using (state.EnterScope())
            {
                return status is { } value && readAt is { } at ? new StatusReading(value, at) : null;
            }
        }
    }

    public PrinterView View(string shownName, bool bluetoothOn)
    {
        using (state.EnterScope())
        {
            return new PrinterView(
                Id,
                shownName,
                false,
                bluetoothOn ? LinkLocked() : PrinterLink.Off,
                status,
                readAt,
                printing);
        }
    }

    // Read under the state lock, not the gate: the print holds the gate for as long as the
    // rows take.
    private PrintEnd? PrintEndNow
    {
        get
        {
            using (state.EnterScope())
            {
                return printEnd;
            }
        }
    }

    public void Start()
    {
        using (state.EnterScope())
        {
            if (keeping || disposed)
            {
                return;
            }

            keeping = true;
        }

        // Runs once: keeping stops a second start, and Dispose ends the loop through stopping.
        _ = Task.Run(() => KeepAsync(stopping.Token));
    }

    // An advertisement heard from the printer. Heard again within Upkeep.HeardRecently, the
    // spell keeps the time it was first heard; after a longer silence a new spell starts.
    public void Heard(BluetoothAddressType type)
    {
        var now = DateTimeOffset.Now;
        using (state.EnterScope())
        {
            addressType = type;
            if (!connected)
            {
                // Heard at 10:00:00 and again within Upkeep.HeardRecently, the spell still starts
                // at 10:00:00. The spell only moves while not connected, but heardLast is always
                // updated.
                heardSince =
                    heardLast is { } last && now - last <= Upkeep.HeardRecently
                        ? heardSince ?? now
                        : now;
            }

            heardLast = now;
        }
    }

    // Have the keeping look at this printer on its next pass instead of waiting out its delay.
    public void CheckSoon()
    {
        using (state.EnterScope())
        {
            checkNow = true;
        }
    }

    public async Task<bool> ConnectAsync(BluetoothAddressType type, CancellationToken cancellation)
    {
        using (state.EnterScope())
        {
            addressType = type;
        }

        await gate.WaitAsync(cancellation);
        try
        {
            return await OpenAsync(type, cancellation);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task FeedAsync(ushort amount)
    {
        // Checked before the gate, because a print holds the gate for as long as its rows take.
        if (IsPrinting)
        {
            Log("A print is going: not feeding");
            return;
        }

        await gate.WaitAsync();
        try
        {
            if (IsStale)
            {
                await RefreshAsync(CancellationToken.None);
            }

            if (!IsConnected)
            {
                Log("Not connected: can't feed");
                return;
            }

            if (await SendAsync(Commands.EjectPaper(amount)))
            {
                Log($"Fed about {amount / 10.0:0.#} cm");
            }
        }
        finally
        {
            gate.Release();
        }
    }

    // Keep the printer connected while Bluetooth is on: once a second, when nothing else holds
    // the gate, look at the connection and do what it needs (TendAsync).
    private async Task KeepAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // WaitAsync(0) does not wait. A pass that finds the gate held is skipped, not queued,
            // and nothing is done while Bluetooth is off.
            if (!hooks.BluetoothOn() || !await gate.WaitAsync(0, CancellationToken.None))
            {
                continue;
            }

            try
            {
                await TendAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                Log("Keeping it connected failed: " + Words.Of(exception));
            }
            finally
            {
                gate.Release();
            }
        }
    }

    // One look at the connection, and the step Upkeep.Next picks from it: open it, read its
    // services again, or ask for its status. A printer that leaves two status requests running
    // unanswered is opened again.
    private async Task TendAsync(CancellationToken stop)
    {
        var now = DateTimeOffset.Now;
        BluetoothAddressType? type;
        Upkeep.Facts facts;

        using (state.EnterScope())
        {
            // A snapshot under the lock, so Upkeep.Next decides on facts that belong together. The
            // awaited work below runs without the lock.
            facts = new Upkeep.Facts(
                link is not null,
                connected,
                stale,
                droppedAt,
                heardSince,
                heardLast,
                triedOpen,
                askedStatus,
                checkNow);
            type = addressType;
        }

        switch (Upkeep.Next(facts, now))
        {
            case Upkeep.Step.Open:
                if (facts.Open && facts.DroppedAt is { } down)
                {
                    Log($"Down {(now - down).TotalSeconds:0} s and advertising, and Windows hasn't connected it again: opening it from the start");
                }

                await OpenAsync(type, stop);
                break;

            case Upkeep.Step.Refresh:
                await RefreshAsync(stop);
                break;

            case Upkeep.Step.AskStatus:
                using (state.EnterScope())
                {
                    // Stamped before asking, so the next request is timed from this one.
                    askedStatus = now;
                    checkNow = false;
                }

                var answered = await AskAsync(Commands.GetStatus(), 0xA1, StatusWait) is not null;
                int misses;
                using (state.EnterScope())
                {
                    // Counts misses in a row; any answer sets it back to 0. Two misses in a row
                    // open it again.
                    misses = unanswered = answered ? 0 : unanswered + 1;
                }

                if (misses >= 2)
                {
                    Log($"Connected but no answer to {misses} status requests running: opening it again");
                    await OpenAsync(type, stop);
                }

                break;
        }
    }

    // Open the printer from the start, and ask it once for its version and its status.
    private async Task<bool> OpenAsync(BluetoothAddressType? type, CancellationToken cancellation)
    {
        GattLink? old;
        using (state.EnterScope())
        {
            if (disposed)
            {
                return false;
            }

            // The old link is taken out under the lock and disposed outside it. Callbacks from it
            // are ignored from here on, since they no longer match link.
            old = link;
            link = null;
            (connected, stale, dropped) = (false, false, false);
            connecting = true;
            triedOpen = DateTimeOffset.Now;
        }

        old?.Dispose();
        Changed();
        Log("Connecting to " + Words.Show(Address));

        var clock = Stopwatch.StartNew();
        GattLink? opened = null;
        try
        {
            // When this throws, the finally still clears connecting, and the exception goes on to
            // the caller.
            opened = await GattLink.OpenAsync(Address, type, OnReceived, OnConnectionChanged, Log, cancellation);
        }
        finally
        {
            if (opened is null)
            {
                using (state.EnterScope())
                {
                    connecting = false;
                }

                Changed();
            }
        }

        if (opened is null)
        {
            return false;
        }

        using (state.EnterScope())
        {
            // Disposed while opening: Dispose found no link to close, so the new one is closed
            // here.
            if (disposed)
            {
                connecting = false;
                opened.Dispose();
                return false;
            }

            // Set before the asks below, since SendAsync writes only to link and OnReceived
            // ignores packets from any other link. Connected is still false.
            link = opened;
        }

        // The firmware version first, then the status.
        var version = await AskAsync(Commands.GetVersion(), 0xB1, StatusWait);
        var statusAnswered = await AskAsync(Commands.GetStatus(), 0xA1, StatusWait) is not null;

        var windowsSaysConnected = opened.IsConnected;

        bool settled;
        using (state.EnterScope())
        {
            // A reopen that started meanwhile replaced this link: this one goes quietly.
            if (!ReferenceEquals(link, opened))
            {
                connecting = false;
                return false;
            }

            settled = SettleLocked(windowsSaysConnected);
            if (settled)
            {
                // An unanswered first status counts as one miss, so a single further miss in
                // TendAsync opens it again.
                unanswered = statusAnswered ? 0 : 1;
            }
        }

        Changed();
        if (!settled)
        {
            Log("It dropped while it was being connected");
            return false;
        }

        var firmware = version is null
            ? ""
            : ", firmware " + Encoding.ASCII.GetString(version.Where(value => value != 0).ToArray());
        Log($"Connected in {clock.Elapsed.TotalSeconds:0.0} s: {opened.MaxWrite}-byte writes{firmware}{(statusAnswered ? "" : ", no answer to a status request yet")}");
        hooks.Connected(this);
        return true;
    }

    // Settle the link once an open or a refresh has answered: true when it is connected;
    // false when Windows says it isn't, or when it dropped meanwhile and its services must be
    // read again.
    private bool SettleLocked(bool windowsSaysConnected)
    {
        // Called with the state lock held. When OnConnectionChanged saw a drop during the open,
        // the link becomes stale, and its services are read again on a later pass.
        connecting = false;
        if (!windowsSaysConnected)
        {
            connected = false;
            dropped = true;
            droppedAt = DateTimeOffset.Now;
            return false;
        }

        if (dropped)
        {
            dropped = false;
            stale = true;
            return false;
        }

        connected = true;
        // A settled link ends the drop and the hearing spell. The status was just asked, so the
        // next ask waits a full turn.
        droppedAt = heardSince = null;
        askedStatus = DateTimeOffset.Now;
        return true;
    }

    // Read the services of a link Windows connected again and ask it for its status; when that
    // fails, open it from the start instead.
    private async Task<bool> RefreshAsync(CancellationToken cancellation)
    {
        GattLink? current;
        DateTimeOffset? down;
        BluetoothAddressType? type;

        using (state.EnterScope())
        {
            current = link;
            // Stale is cleared and connecting set first. That way a come-back reported meanwhile
            // is left to SettleLocked, and the link shows as Connecting.
            stale = false;
            connecting = true;
            down = droppedAt;
            type = addressType;
        }

        Changed();

        // With no link there is nothing to refresh, and it is opened from the start.
        var ok = current is not null && await current.RefreshAsync(cancellation);
        if (ok)
        {
            ok = await AskAsync(Commands.GetStatus(), 0xA1, StatusWait) is not null;
            if (!ok)
            {
                Log("Read its services again, but it doesn't answer");
            }
        }

        if (ok)
        {
            var windowsSaysConnected = current!.IsConnected;
            bool settled;
            using (state.EnterScope())
            {
                if (!ReferenceEquals(link, current))
                {
                    connecting = false;
                    return false;
                }

                settled = SettleLocked(windowsSaysConnected);
                if (settled)
                {
                    unanswered = 0;
                }
            }

            Changed();
            if (!settled)
            {
                Log("It dropped again while its services were being read");
                return false;
            }

            Log("Connected again" + (down is { } value ? $", {(DateTimeOffset.Now - value).TotalSeconds:0} s after it dropped" : ""));
            hooks.Connected(this);
            return true;
        }

        using (state.EnterScope())
        {
            connecting = false;
        }

        Log("Opening it from the start instead");
        // Reached when the services could not be read again, or the printer did not answer after
        // they were.
        return await OpenAsync(type, cancellation);
    }

    // Windows says the link went away or came back. A drop is only noted here; the keeping
    // does the reconnecting. A link that comes back by itself is marked stale, for its
    // services to be read again.
    private void OnConnectionChanged(GattLink from, bool isConnected)
    {
        string? happened = null;
        using (state.EnterScope())
        {
            // Callbacks from a link that has since been replaced are ignored.
            if (!ReferenceEquals(from, link))
            {
                return;
            }

            if (!isConnected)
            {
                // Noted even while connecting, so SettleLocked sees the drop.
                dropped = true;
                if (connected)
                {
                    connected = false;
                    droppedAt = DateTimeOffset.Now;
                    heardSince = null;
                    happened = "Disconnected";
                }
                else if (stale)
                {
                    // It came back, and dropped again before its services were read.
                    stale = false;
                    // Keeps the time of the first drop, so the downtime is measured from it.
                    droppedAt ??= DateTimeOffset.Now;
                }
            }
            else if (dropped && !connecting)
            {
                dropped = false;
                stale = true;
                happened = "Windows connected it again by itself: reading its services again";
            }
        }

        if (happened is null)
        {
            return;
        }

        Log(happened);
        Changed();
    }

    // A write came back with the handle disposed: the services went away under the device; read them again.
    private void MarkDisposed(GattLink from)
    {
        using (state.EnterScope())
        {
            // Nothing to mark while an open or refresh is under way, or when it is already stale.
            if (!ReferenceEquals(from, link) || connecting || stale)
            {
                return;
            }

            stale = true;
            connected = false;
            droppedAt ??= DateTimeOffset.Now;
        }

        Log("Its services were disposed: reading them again");
        Changed();
    }

    public async Task PrintAsync(PrintJob job, CancellationToken cancellation)
    {
        // Validated before the gate, so a bad job fails without waiting behind a print.
        job.Validate();
        await gate.WaitAsync(cancellation);
        try
        {
            // Set under the gate, so FeedAsync declines while the rows go out. The finally clears
            // the end state, so an AA that comes late is not taken for the next print.
            SetPrinting(true);
            await ReadyForPrintAsync(cancellation);
            await PrintNowAsync(job, cancellation);
        }
        finally
        {
            using (state.EnterScope())
            {
                (awaitingEnd, printEnd) = (false, null);
            }

            SetPrinting(false);
            gate.Release();
        }
    }

    private async Task ReadyForPrintAsync(CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        // The gate is held here, so the keeping cannot open the link meanwhile. Only Windows
        // connecting it again by itself (stale) ends this wait before ReconnectGrace, polling
        // every 100 ms.
        while (!IsConnected && !IsStale && clock.Elapsed < ReconnectGrace)
        {
            await Task.Delay(100, cancellation);
        }

        if (IsStale)
        {
            await RefreshAsync(cancellation);
        }

        if (!IsConnected)
        {
            throw new PrintFailure(PrintFailure.Reason.NotConnected);
        }
    }

    private async Task PrintNowAsync(PrintJob job, CancellationToken cancellation)
    {
        var temperature = await TemperatureForPrintAsync(cancellation);

        GattLink? current;
        PrinterStatus? lastStatus;
        DateTimeOffset? lastReadAt;
        using (state.EnterScope())
        {
            // A link that is there but not connected counts as no link.
            current = connected ? link : null;
            lastStatus = status;
            lastReadAt = readAt;
        }

        if (current is null)
        {
            throw new PrintFailure(PrintFailure.Reason.NotConnected);
        }

        // Out of paper (or its lid open: the same report) is known already, and writing the
        // print over again changes nothing but how long this takes to say so.
        if (lastStatus is { IsOutOfPaper: true } && lastReadAt is { } seen && DateTimeOffset.Now - seen < FreshStatus)
        {
            Log("Out of paper, or its lid is open: not printing");
            throw new PrintFailure(PrintFailure.Reason.NoPaper);
        }

        var intensity = PrintheadHeat.Intensity(Intensity, temperature);
        // The job's rows plus the blank one: 399 rows make 400, logged as 5.0 cm at 80 rows to the
        // cm.
        var rows = job.Rows.Count + 1; // the opening blank row
        Log($"Printing {rows} rows, {rows / 80.0:0.0} cm, at intensity {intensity}{(temperature is { } hot ? $", printhead {hot} °C" : "")}");

        var clock = Stopwatch.StartNew();
        await SendAsync(Commands.PrintIntensity(intensity));
        using (state.EnterScope())
        {
            (printEnd, awaitingEnd) = (null, true);
        }

        Interlocked.Exchange(ref lastFull, 0);
        Interlocked.Exchange(ref fullCount, 0);
        Interlocked.Exchange(ref emptiedCount, 0);
        var answered = await AskAsync(Commands.Print((ushort)rows, Commands.PrintMode.ThermalTransfer), 0xA9, TimeSpan.FromSeconds(2));
        // A reply that is empty, or has a nonzero first byte, is a refusal. No reply at all is not
        // one.
        if (answered is not null && (answered.Length == 0 || answered[0] != 0))
        {
            Log("The printer refused the print request: A9 " + Words.Hex(answered));
            throw new PrintFailure(PrintFailure.Reason.Refused);
        }

        if (answered is null)
        {
            Log("No reply to the print request. Sending the rows anyway.");
        }

        var sending = await SendRowsAsync(current, job.Rows);
        if (sending.Lost)
        {
            Log("Lost the printer mid-print");
            var stopped = PrintEndNow == PrintEnd.Stopped;
            await CancelAsync();
            throw new PrintFailure(stopped ? PrintFailure.Reason.StoppedByPrinter : PrintFailure.Reason.LostConnection);
        }

        if (PrintEndNow == PrintEnd.Stopped)
        {
            Log($"The printer stopped the print with {sending.Sent} of {rows} rows sent");
            await CancelAsync();
            throw new PrintFailure(PrintFailure.Reason.StoppedByPrinter);
        }

        // Wait for the printer to say the print has ended: 25 rows a second, never under 55 s.
        // Flushed first, so the last rows are printed.
        var timeout = TimeSpan.FromSeconds(Math.Max(55.0, rows / 25.0));
        await SendAsync(Commands.Flush());
        var waited = Stopwatch.StartNew();
        // A link that is lost ends the wait early, and the switch below reports it as
        // disconnected.
        while (PrintEndNow is null && IsConnected && waited.Elapsed < timeout)
        {
            await Task.Delay(50);
        }

        switch (PrintEndNow)
        {
            case PrintEnd.Finished:
                break;
            case PrintEnd.Stopped:
                Log("The printer stopped the print after the last row was sent");
                await CancelAsync();
                throw new PrintFailure(PrintFailure.Reason.StoppedByPrinter);
            case var _ when !IsConnected:
                Log("Lost the printer before it said the print was done");
                throw new PrintFailure(PrintFailure.Reason.LostConnection);
            default:
                Log($"No print-complete notification {timeout.TotalSeconds:0} s after the last row");
                await CancelAsync();
                throw new PrintFailure(PrintFailure.Reason.NoCompletion);
        }

        using (state.EnterScope())
        {
            awaitingEnd = false;
            problemsIgnoredUntil = DateTimeOffset.Now + FalseProblems;
        }

        Log($"Printed in {clock.Elapsed.TotalSeconds:0.0} s");
    }

    // Every row, the opening blank one first, paced at RowsPerSecond and paused for
    // FlowControls.Pause whenever the printer says its buffer is full. Stops when the link is
    // lost or the printer ends the print.
    private async Task<Sending> SendRowsAsync(GattLink current, IReadOnlyList<Scanline> rows)
    {
        // Pieces are sized from 48 bytes and the link's largest write.
        var piece = GattLink.PieceSize(Scanline.ByteCount, current.MaxWrite);
        var clock = Stopwatch.StartNew();
        var pace = Stopwatch.StartNew();
        var waiting = TimeSpan.Zero;
        var sent = 0;
        var paced = 0;
        var pauses = 0;
        var lost = false;

        // The first write is a blank row.
        for (var index = -1; index < rows.Count; index++)
        {
            // The printer said its buffer is full: wait until that was FlowControls.Pause ago,
            // asking anew after each wait, since another full report pushes it back.
            if (Interlocked.Read(ref lastFull) != 0)
            {
                pauses++;
                var pause = Stopwatch.StartNew();
                while (true)
                {
                    // Read anew on every turn, since a full report that arrives during the wait
                    // pushes the end of the pause back.
                    var since = Stopwatch.GetElapsedTime(Interlocked.Read(ref lastFull));
                    if (since >= FlowControls.Pause)
                    {
                        break;
                    }

                    await Task.Delay(FlowControls.Pause - since);
                }

                Interlocked.Exchange(ref lastFull, 0);
                waiting += pause.Elapsed;

                // Waited, not sent: the pace starts over after a pause.
                pace.Restart();
                paced = 0;
            }

            if (PrintEndNow == PrintEnd.Stopped)
            {
                break;
            }

            var row = index < 0 ? Scanline.Blank : rows[index];
            if (!IsConnected || !await WriteRowAsync(current, row.ToArray(), piece))
            {
                lost = true;
                break;
            }

            sent++;
            paced++;

            // The rows sent so far should have taken paced / RowsPerSecond. After 40 rows that is
            // 100 ms, so at 60 ms it waits 40 ms. A wait under ShortestWait is skipped, and the
            // next row's target takes it up.
            var wait = TimeSpan.FromSeconds(paced / RowsPerSecond) - pace.Elapsed;
            if (wait >= ShortestWait)
            {
                await Task.Delay(wait);
            }
        }

        var elapsed = clock.Elapsed;
        var sendingTime = elapsed - waiting;
        // The floor keeps a send of no time from dividing by zero.
        var rate = sent / Math.Max(0.001, sendingTime.TotalSeconds);
        // Reads the counters atomically.
        var full = Interlocked.CompareExchange(ref fullCount, 0, 0);
        var emptied = Interlocked.CompareExchange(ref emptiedCount, 0, 0);
        Log($"Sent {sent} of {rows.Count + 1} rows in {elapsed.TotalSeconds:0.0} s, {rate:0} a second while sending, {piece}-byte writes"
            + (pauses > 0 ? $"; {pauses} pauses for a full printer, {waiting.TotalSeconds:0.0} s in all, AE 00 {full} times" : "")
            + (emptied > 0 ? $"; it emptied its buffer {emptied} times, losing rows" : ""));
        return new Sending(sent, lost);
    }

    // Write one row, in pieces of at most piece bytes, each tried up to three times. False
    // when the row could not be written.
    private async Task<bool> WriteRowAsync(GattLink current, byte[] row, int piece)
    {
        for (var start = 0; start < row.Length; start += piece)
        {
            // A row that fits in one write goes as it is: not a copy.
            var bytes = piece >= row.Length
                ? row
                : row[start..Math.Min(start + piece, row.Length)];

            var tries = 1;
            while (true)
            {
                switch (await current.WriteRowAsync(bytes))
                {
                    case Written.Done:
                        break;
                    case Written.Disposed:
                        MarkDisposed(current);
                        return false;
                    default:
                        // Not acknowledged: try again, while the printer is still there to
                        // send it to.
                        if (tries == 3 || !IsConnected)
                        {
                            return false;
                        }

                        tries++;
                        continue;
                }

                break;
            }
        }

        return true;
    }

    // Tell the printer to stop the print, when it is still connected.
    private async Task CancelAsync()
    {
        using (state.EnterScope())
        {
            // Cleared first, so an end reported after the cancel is not taken as this print's end.
            awaitingEnd = false;
        }

        if (!IsConnected)
        {
            return;
        }

        if (await AskAsync(Commands.Cancel(), 0xAC, TimeSpan.FromSeconds(2)) is null)
        {
            Log("No reply to the cancel");
        }
    }

    // The printhead's temperature for a print: when it is too hot (PrintheadHeat.MustCool),
    // wait for it to cool, asking every three seconds for at most PrintheadHeat.LongestWait,
    // then print anyway.
    private async Task<int?> TemperatureForPrintAsync(CancellationToken cancellation)
    {
        var temperature = await CurrentTemperatureAsync();
        if (!PrintheadHeat.MustCool(temperature))
        {
            return temperature;
        }

        Log($"Printhead {temperature} °C: waiting for it to cool below {PrintheadHeat.TooHot} °C");
        var clock = Stopwatch.StartNew();
        while (IsConnected && PrintheadHeat.MustCool(temperature) && clock.Elapsed < PrintheadHeat.LongestWait)
        {
            await Task.Delay(TimeSpan.FromSeconds(3), cancellation);
            temperature = await CurrentTemperatureAsync();
        }

        if (temperature is { } now)
        {
            Log(PrintheadHeat.MustCool(now)
                ? $"Printhead still {now} °C after {clock.Elapsed.TotalSeconds:0} s: printing anyway, lighter"
                : $"Printhead cooled to {now} °C in {clock.Elapsed.TotalSeconds:0} s");
        }

        return temperature;
    }

    // Asked now; when the printer doesn't answer, the last reading while it is fresh.
    private async Task<int?> CurrentTemperatureAsync()
    {
        var reply = await AskAsync(Commands.GetStatus(), 0xA1, TimeSpan.FromSeconds(1));
        if (reply is not null && PrinterStatus.From(reply) is { } reading)
        {
            return reading.Temperature;
        }

        using (state.EnterScope())
        {
            // A reading older than FreshStatus gives null, not a temperature.
            return readAt is { } seen && DateTimeOffset.Now - seen < FreshStatus ? status?.Temperature : null;
        }
    }

    private void SetPrinting(bool value)
    {
        using (state.EnterScope())
        {
            printing = value;
        }

        Changed();
    }

    private async Task<byte[]?> AskAsync(Packet packet, byte reply, TimeSpan timeout)
    {
        // Answers are set on the link's receive thread. Their continuations run elsewhere, so the
        // receive thread is not held up by them.
        var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[reply] = answer;
        try
        {
            if (!await SendAsync(packet))
            {
                return null;
            }

            // Gives up with null after timeout. A send that fails gives null at once, without
            // waiting.
            return await answer.Task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Removes the entry only while it is still this ask's, so a newer ask for the same
            // reply keeps its own.
            waiting.TryRemove(new KeyValuePair<byte, TaskCompletionSource<byte[]>>(reply, answer));
        }
    }

    private async Task<bool> SendAsync(Packet packet)
    {
        GattLink? current;
        using (state.EnterScope())
        {
            current = link;
        }

        if (current is null)
        {
            return false;
        }

        var written = await current.SendAsync(packet.Encoded());
        // A disposed handle marks the services for reading again.
        if (written == Written.Disposed)
        {
            MarkDisposed(current);
        }

        return written == Written.Done;
    }

    private void OnReceived(GattLink from, byte[] bytes)
    {
        using (state.EnterScope())
        {
            if (!ReferenceEquals(from, link))
            {
                return;
            }
        }

        var reply = Reply.TryDecode(bytes);
        if (reply is null)
        {
            Log("Not a reply: " + Words.Hex(bytes));
            return;
        }

        // Not an answer to any ask: a notification the printer sends unasked whenever its
        // buffer fills or empties (FlowControls).
        if (FlowControls.From(reply) is { } control)
        {
            switch (control)
            {
                // A full report only counts while printing; otherwise it is ignored.
                case FlowControl.Full when IsPrinting:
                    Interlocked.Exchange(ref lastFull, Stopwatch.GetTimestamp());
                    Interlocked.Increment(ref fullCount);
                    break;

                case FlowControl.Emptied:
                    // Nothing to do: rows that were sent while it was full have been thrown
                    // away, so the print may fall a little short.
                    Interlocked.Increment(ref emptiedCount);
                    Log("The printer emptied its buffer: rows sent while it was full are lost");
                    break;
            }

            return;
        }

        if (reply.Command == 0xA1)
        {
            TakeStatus(reply.Payload);
        }
        else if (reply.Command == 0xAA)
        {
            // AA: the print has ended, finished or stopped. The first one while a print waits
            // for its end decides.
            if (PrintEnds.From(reply) is { } kind)
            {
                bool took;
                using (state.EnterScope())
                {
                    if (awaitingEnd && printEnd is null)
                    {
                        printEnd = kind;
                        took = true;
                    }
                    else
                    {
                        took = false;
                    }
                }

                if (took && kind == PrintEnd.Stopped)
                {
                    Log("The printer stopped the print: AA " + Words.Hex(reply.Payload));
                }
            }
        }

        // Taken after the status or end has been stored, so whoever asked already sees it.
        // Flow-control notifications returned earlier and never answer an ask.
        if (waiting.TryRemove(reply.Command, out var answer))
        {
            answer.TrySetResult(reply.Payload);
        }
    }

    // A status packet: stored with the time it arrived. A problem straight after a print is
    // ignored, and out of paper during a print ends it.
    private void TakeStatus(byte[] payload)
    {
        if (PrinterStatus.From(payload) is not { } reading)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var ignoredProblem = false;
        var ended = false;

        PrinterProblem? before;
        using (state.EnterScope())
        {
            // A problem within FalseProblems of a print's end is blanked, but the reading is still
            // stored.
            if (reading.Problem is not null && now < problemsIgnoredUntil)
            {
                reading = reading with { Problem = null };
                ignoredProblem = true;
            }

            before = status?.Problem;
            status = reading;
            readAt = now;

            // Out of paper while waiting for the end ends the print as Stopped, unless an end has
            // already been taken.
            if (awaitingEnd && printEnd is null && reading.IsOutOfPaper)
            {
                printEnd = PrintEnd.Stopped;
                ended = true;
            }
        }

        if (ignoredProblem)
        {
            Log("Ignoring the problem in the status straight after a print");
        }

        if (ended)
        {
            Log("The printer says it's out of paper");
        }
        else if (reading.Problem != before)
        {
            Log(Words.Problem(reading));
        }

        hooks.StatusArrived(this);
    }

    // Ask the app to redraw: a connection change or a status reading have arrived.
    private void Changed()
    {
        hooks.Changed(this);
    }

    private void Log(string line)
    {
        hooks.Log(Name + ": " + line);
    }

    // The sending end of SendRowsAsync: how many rows went out, and whether the link was lost
    // before all of them did.
    private sealed record Sending(int Sent, bool Lost);

    public void Dispose()
    {
        GattLink? old;
        bool interrupted;
        using (state.EnterScope())
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            old = link;
            link = null;
            connected = stale = connecting = false;
            // A print that was sent but has not ended is cancelled before the link closes.
            interrupted = awaitingEnd;
        }

        stopping.Cancel();
        if (old is null)
        {
            return;
        }

        // Stop the printer printing a print already half sent, before this link is closed.
        if (interrupted)
        {
            try
            {
                // Dispose does not await, so it gives the cancel write at most a second.
                Task.Run(() => old.SendAsync(Commands.Cancel().Encoded())).Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
                // Closing the link goes ahead anyway.
            }
        }

        old.Dispose();
    }
}
