using System.Collections.Concurrent;
using LantaLin.Core.Hub;
using LantaLin.Core.Ports;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

namespace LantaLin.Bluetooth;

/// <summary>
/// The Bluetooth printers this PC keeps: finding and adding one, a connection to each kept one, what each last reported,
/// and passing print jobs and paper feeds on to the right connection.
/// </summary>
public sealed class PrinterManager : IDisposable
{
    private const ushort FeedAmount = 10;

    private const ushort AddedFeed = 20;

    /// <summary>
    /// Ticks come every Tick (2 s), so a gap of more than 30 s between two of them means time
    /// passed without the loop running.
    /// </summary>
    private static readonly TimeSpan Asleep = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);

    private readonly Action<KeptPrinters> save;
    private readonly Action<string> log;
    private readonly BluetoothRadio radio;
    private readonly PrinterScanner scanner;
    private readonly ConnectionHooks hooks;
    private readonly KeptPrinters kept;
    private readonly PrinterChoice<ulong> choice;

    /// <summary>
    /// gate guards kept, choice, connections, shown, ignored, search and the three flags. Saving,
    /// logging, disposing connections and raising events all happen after it is released.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Held across the snapshot and the save callback, so two saves can't interleave and a later
    /// snapshot is never written before an earlier one.
    /// </summary>
    private readonly Lock saving = new();
    /// <summary>
    /// Only one add runs at a time; a second caller waits here until the first one finishes.
    /// </summary>
    private readonly SemaphoreSlim adding = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    private readonly Dictionary<string, PrinterConnection> connections = [];
    private readonly Dictionary<string, HubReading.Shown> shown = [];
    /// <summary>
    /// Addresses already logged as "not one of this PC's printers". It is cleared whenever hearing
    /// restarts, so each stranger is logged once per scan.
    /// </summary>
    private readonly HashSet<ulong> ignored = [];
    private Search? search;
    private bool listening;
    private bool started;
    private bool disposed;

    public PrinterManager(KeptPrinters kept, Action<KeptPrinters> save, Action<string> log)
    {
        // The copy keeps the other-devices list as well as the printers.
        this.kept = new KeptPrinters(kept.Printers) { OnOtherDevices = kept.OnOtherDevices };
        this.save = save;
        this.log = log;

        radio = new BluetoothRadio(Log);
        radio.Changed += OnRadioChanged;
        scanner = new PrinterScanner(OnHeard, Log);
        hooks = new ConnectionHooks(Log, () => radio.IsOn, OnConnectionChanged, OnConnected, OnStatus);

        // Virtual printers have no address, so only Bluetooth printers take part in the choice.
        choice = new PrinterChoice<ulong>(this.kept.Bluetooth.Where(each => each.Address is not null).Select(each => each.Address!.Value));
        foreach (KeptPrinter printer in this.kept.Bluetooth)
        {
            if (printer.Address is ulong address)
            {
                // Connections are keyed by printer id. A kept printer without an address gets
                // none, and Printers then shows it as Off.
                connections[printer.Id] = new PrinterConnection(printer.Id, address, printer.Name, printer.Intensity, hooks);
            }
        }
    }

    /// <summary>What's kept, for the main window to save: a copy taken under the lock.</summary>
    public KeptPrinters Kept { get { lock (gate) { return Copy(); } } }

    /// <summary>Raised (on a Bluetooth thread) when what's kept or how a printer is doing changes, so whoever's listening can ask again.</summary>
    public event Action? Changed;

    /// <summary>Raised (on a Bluetooth thread) when a kept printer (the <c>id</c> given) connects, or a virtual one is kept.</summary>
    public event Action<string>? PrinterConnected;

    /// <summary>Raised (on a Bluetooth thread) when what the hub shows for a kept printer's reading has changed (the <c>id</c> given): the tray icon and tooltip are worth another look.</summary>
    public event Action<string>? ShownStatusChanged;

    /// <summary>Whether the machine's Bluetooth radio is on - when it isn't, nothing finds printers and no kept one connects.</summary>
    public bool BluetoothAvailable => radio.IsOn;

    /// <summary>
    /// Every kept printer, in the list's order, each with how it's doing right now. Other devices' entries aren't here -
    /// see <see cref="KeptPrinters.OnOtherDevices"/> - but they're in <see cref="Kept"/>.
    /// </summary>
    public IReadOnlyList<PrinterView> Printers
    {
        get
        {
            lock (gate)
            {
                bool on = radio.IsOn;
                // A virtual printer always shows as Connected. A Bluetooth one without a
                // connection shows as Off.
                return [.. kept.Printers.Select(printer => !printer.IsVirtual
                    ? connections.TryGetValue(printer.Id, out PrinterConnection? connection) ? connection.View(printer.Name, on) : new PrinterView(printer.Id, printer.Name, false, PrinterLink.Off, null, null, false)
                    : new PrinterView(printer.Id, printer.Name, true, PrinterLink.Connected, null, null, false))];
            }
        }
    }

    /// <summary>What was last read from each kept printer that has a reading, by printer id.</summary>
    public IReadOnlyDictionary<string, StatusReading> Readings
    {
        get
        {
            lock (gate)
            {
                Dictionary<string, StatusReading> readings = [];
                foreach ((string id, PrinterConnection connection) in connections)
                {
                    if (connection.Reading is StatusReading reading)
                    {
                        readings[id] = reading;
                    }
                }
                return readings;
            }
        }
    }

    /// <summary>
    /// Starts the kept printers' connections, the radio watcher and the periodic tick; only the first call does anything.
    /// </summary>
    public void Start()
    {
        List<PrinterConnection> toStart;
        lock (gate)
        {
            // Start is also called by every add, so it must do nothing after the first call or
            // after Dispose.
            if (started || disposed)
            {
                return;
            }
            started = true;
            // The connections are copied under the lock and started outside it.
            toStart = [.. connections.Values];
        }
        foreach (PrinterConnection connection in toStart)
        {
            connection.Start();
        }
        radio.Start();
        Task.Run(() => TickAsync(stopping.Token));
    }

    /// <summary>
    /// Finds a printer within range and keeps it - what the Bluetooth window's add button does: hear the printers and keep
    /// the one chosen once the listening is over (see <see cref="Search"/>). Null if Bluetooth is off, the list is full,
    /// the printer wouldn't connect or couldn't be kept, or the add was cancelled.
    /// </summary>
    public async Task<KeptPrinter?> AddPrinterAsync(CancellationToken cancellation)
    {
        try
        {
            // If cancelled while waiting, the semaphore was never taken, so this path returns
            // without releasing it.
            await adding.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        try
        {
            // With CancellationToken.None, Task.Run always runs the add, and the finally below
            // always releases the semaphore. Cancellation reaches the add through the token it is
            // given.
            return await Task.Run(() => AddAsync(cancellation), CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            adding.Release();
        }
    }

    /// <summary>
    /// Keeps a printer that doesn't exist: its pages come down the top of the screen rather than off a Bluetooth printer.
    /// Null (and nothing kept) if the list won't take one; Bluetooth doesn't have to be on.
    /// </summary>
    public KeptPrinter? AddVirtual()
    {
        KeptPrinter? added;
        lock (gate)
        {
            // After Dispose, nothing new is kept.
            added = disposed ? null : kept.AddVirtual(Guid.NewGuid().ToString());
        }
        if (added is null)
        {
            return null;
        }
        Log($"Keeping a virtual printer, {added.Name}: prints to it come down from the top of the screen");
        Save();
        Raise(Changed);
        Raise(PrinterConnected, added.Id);
        return added;
    }

    /// <summary>Stops keeping a printer: its connection (if it has one) is closed and what it paired with is forgotten.</summary>
    public void Forget(string id)
    {
        KeptPrinter? removed;
        PrinterConnection? connection;
        lock (gate)
        {
            removed = kept.Printer(id);
            if (removed is null)
            {
                return;
            }
            kept.Forget(id);
            if (removed.Address is ulong address)
            {
                choice.Forget(address);
            }
            // The connection is taken out under the lock and disposed outside it. Once it is gone,
            // IsKept and OnStatus stop reporting for it.
            connections.Remove(id, out connection);
            shown.Remove(id);
        }
        Log($"Forgetting {removed.Name}" + (removed.Address is ulong gone ? $" ({Words.Show(gone)})" : ""));
        connection?.Dispose();
        Save();
        Raise(Changed);
        // The forgotten printer may have been the only one wanting hearing, so hearing can stop
        // now.
        UpdateScan();
    }

    /// <summary>What's wrong with giving a printer this name, or null if nothing is.</summary>
    public string? Problem(string id, string name)
    {
        lock (gate)
        {
            return kept.Problem(id, name);
        }
    }

    /// <summary>Gives a kept printer a new name; false if there's no such printer or the name is taken (nothing happens).</summary>
    public bool Rename(string id, string name)
    {
        string before, after;
        lock (gate)
        {
            KeptPrinter? existing = kept.Printer(id);
            if (existing is null || !kept.Rename(id, name))
            {
                return false;
            }
            before = existing.Name;
            // The name is read back because the name actually stored can differ from the one
            // passed in. If it is unchanged, nothing is saved or raised.
            after = kept.Printer(id)!.Name;
            if (connections.TryGetValue(id, out PrinterConnection? connection))
            {
                connection.Name = after;
            }
        }
        if (after == before)
        {
            return true;
        }
        Log($"Renaming {before} to {after}");
        Save();
        Raise(Changed);
        return true;
    }

    /// <summary>Puts a kept printer first, the one printed to by default.</summary>
    public void MakeDefault(string id) => Reorder(id, 0, makingDefault: true);

    /// <summary>Moves a kept printer to <paramref name="index"/> in the list.</summary>
    public void Move(string id, int index) => Reorder(id, index, makingDefault: false);

    private void Reorder(string id, int index, bool makingDefault)
    {
        string name;
        lock (gate)
        {
            KeptPrinter? printer = kept.Printer(id);
            if (printer is null)
            {
                return;
            }
            name = printer.Name;
            List<string> before = kept.Printers.Select(each => each.Id).ToList();
            kept.Move(id, index);
            // A move that leaves the order as it was saves nothing and raises nothing.
            if (kept.Printers.Select(each => each.Id).SequenceEqual(before))
            {
                return;
            }
        }
        if (makingDefault)
        {
            Log($"Making {name} the default");
        }
        Save();
        Raise(Changed);
    }

    /// <summary>Sets how dark a kept printer's printing comes out, applied to its connection at once (see <see cref="KeptPrinter.Intensity"/>).</summary>
    public void SetIntensity(string id, int intensity)
    {
        lock (gate)
        {
            KeptPrinter? printer = kept.Printer(id);
            if (printer is null)
            {
                return;
            }
            kept.SetIntensity(id, intensity);
            // The intensity is read back because the value stored can differ from the one passed
            // in. The connection only gets a value that actually changed.
            int applied = kept.Printer(id)!.Intensity;
            if (applied == printer.Intensity)
            {
                return;
            }
            if (connections.TryGetValue(id, out PrinterConnection? connection))
            {
                connection.Intensity = applied;
            }
        }
        Save();
        Raise(Changed);
    }

    /// <summary>Replaces what's remembered about printers kept on other devices with a copy of the given list.</summary>
    public void SetOnOtherDevices(IReadOnlyList<KeptPrinters.Elsewhere> printers)
    {
        lock (gate)
        {
            if (kept.OnOtherDevices.SequenceEqual(printers))
            {
                return;
            }
            // Only Changed is raised here, and nothing is saved from this method.
            kept.OnOtherDevices = [.. printers];
        }
        Raise(Changed);
    }

    /// <summary>Runs a kept printer's paper feed by <see cref="FeedAmount"/>; nothing if there's no connection for it.</summary>
    public async Task FeedAsync(string id)
    {
        PrinterConnection? connection;
        lock (gate)
        {
            connections.TryGetValue(id, out connection);
        }
        if (connection is null)
        {
            return;
        }
        await Task.Run(() => connection.FeedAsync(FeedAmount)).ConfigureAwait(false);
    }

    /// <summary>
    /// The current state of a kept printer (the default one if <paramref name="id"/> is null), looked up when a job starts.
    /// </summary>
    public HubPrinterState State(string? id)
    {
        lock (gate)
        {
            KeptPrinter? printer = id is null ? kept.Default : kept.Printer(id);
            if (printer is null)
            {
                // A null id means the default was asked for and none exists: NotNow. A named
                // printer that isn't kept is Gone.
                return id is null ? HubPrinterState.NotNow : HubPrinterState.Gone;
            }
            if (printer.IsVirtual)
            {
                return HubPrinterState.Ready;
            }
            // Ready needs the radio on, a connection for the printer, and that connection able to
            // print right now.
            return radio.IsOn && connections.TryGetValue(printer.Id, out PrinterConnection? connection) && connection.CanPrintNow ? HubPrinterState.Ready : HubPrinterState.NotNow;
        }
    }

    /// <summary>
    /// Prints a job on the given kept printer through its connection (see <see cref="PrinterConnection"/>). Throws
    /// <see cref="PrintFailure"/> if there's no connection for the printer, and whatever the connection throws.
    /// </summary>
    public async Task PrintAsync(PrintJob job, KeptPrinter printer, CancellationToken cancellation)
    {
        job.Validate();
        if (printer.IsVirtual)
        {
            // A virtual printer's pages are shown by the app itself.
            throw new ArgumentException("The virtual printer's prints come down the screen: the app shows them.", nameof(printer));
        }
        PrinterConnection? connection;
        lock (gate)
        {
            connections.TryGetValue(printer.Id, out connection);
        }
        if (connection is null)
        {
            throw new PrintFailure(PrintFailure.Reason.UnknownPrinter, 0, printer.Name);
        }
        // The job's own token goes to the connection. CancellationToken.None makes sure the
        // connection's PrintAsync is always started.
        await Task.Run(() => connection.PrintAsync(job, cancellation), CancellationToken.None).ConfigureAwait(false);
    }

    public void Dispose()
    {
        List<PrinterConnection> toClose;
        Search? stopped;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // Once this flag is set under the lock, every method that checks it stops taking on
            // new work.
            disposed = true;
            toClose = [.. connections.Values];
            stopped = search;
        }
        // This ends the tick loop and any chooser waiting out the listening time, and it cancels
        // the linked token of an add in progress.
        stopping.Cancel();
        // This ends an add that is still waiting for its choice.
        stopped?.Chosen.TrySetCanceled();
        scanner.Dispose();
        radio.Dispose();
        foreach (PrinterConnection connection in toClose)
        {
            connection.Dispose();
        }
    }

    private async Task<KeptPrinter?> AddAsync(CancellationToken cancellation)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, stopping.Token);
        Start();
        // This waits until the radio's state is known, so the IsOn check below doesn't see a state
        // that isn't settled yet.
        await radio.Known.WaitAsync(linked.Token);
        bool full;
        lock (gate)
        {
            full = kept.IsFull;
        }
        if (full)
        {
            Log($"Not adding a printer: this PC keeps {KeptPrinters.Most} already");
            return null;
        }
        if (!radio.IsOn)
        {
            Log("Not adding a printer: Bluetooth is off or missing");
            return null;
        }
        Search searching = new();
        lock (gate)
        {
            // Dispose may have run since the checks above. If it did, no search is set up.
            if (disposed)
            {
                return null;
            }
            search = searching;
            choice.Add();
        }
        Log("Looking for a printer to add");
        PrinterConnection? trying = null;
        try
        {
            // The search is now current and listening, so this starts hearing.
            UpdateScan();
            HeardPrinter heard = await searching.Chosen.Task.WaitAsync(linked.Token);
            Log($"Taking {heard.Name} {Words.Show(heard.Address)}, the strongest signal heard");
            string id = Guid.NewGuid().ToString();
            // Until it is kept, the connection is named after the printer plus its address and
            // prints at intensity 100.
            trying = new PrinterConnection(id, heard.Address, heard.Name + " " + Words.Show(heard.Address), 100, hooks);
            if (!await trying.ConnectAsync(heard.Type, linked.Token))
            {
                Log("It wouldn't connect");
                return null;
            }
            KeptPrinter? added = null;
            lock (gate)
            {
                if (!disposed)
                {
                    KeptPrinter? candidate = kept.Add(id, heard.Address, 100);
                    // Add can hand back a printer other than the one asked for. Only one carrying
                    // this new id counts as added.
                    if (candidate is not null && candidate.Id == id)
                    {
                        added = candidate;
                        choice.Keep(heard.Address);
                        trying.Name = candidate.Name;
                        trying.Intensity = candidate.Intensity;
                        connections[id] = trying;
                        // The hub view is seeded from the reading made while connecting, so the
                        // first OnStatus only raises ShownStatusChanged if that view actually
                        // changes.
                        if (trying.Reading is StatusReading reading)
                        {
                            shown[id] = HubReading.From(reading.Status, reading.ReadAt, reading.ReadAt).WhatTheHubShows;
                        }
                    }
                }
            }
            if (added is null)
            {
                Log("Couldn't keep it: the list is full, or it's kept already");
                return null;
            }
            PrinterConnection keep = trying;
            // Cleared so the finally doesn't dispose a connection that is now kept.
            trying = null;
            Log($"Keeping {added.Name} ({Words.Show(heard.Address)}): this PC connects to it from now on");
            Save();
            keep.Start();
            Raise(Changed);
            Raise(PrinterConnected, id);
            // After the printer is kept, its paper is fed by AddedFeed.
            await keep.FeedAsync(AddedFeed);
            return added;
        }
        finally
        {
            // A connection that was tried but never kept is closed here.
            trying?.Dispose();
            lock (gate)
            {
                // The shared state is only cleared while this search is still the current one.
                if (search == searching)
                {
                    search = null;
                    choice.StopAdding();
                }
            }
            // Once the search is over, hearing continues only if a kept printer wants it.
            UpdateScan();
        }
    }

    /// <summary>Keeps listening for <see cref="PrinterChoice{TId}.Listening"/>, then takes the printer the choice settles on.</summary>
    private async Task ChooseAfterListeningAsync(Search searching)
    {
        try
        {
            await Task.Delay(PrinterChoice<ulong>.Listening, stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        HeardPrinter? heard = null;
        using (gate.EnterScope())
        {
            // The search may have ended, or a printer may already have been chosen, during the
            // wait. Then this chooser does nothing.
            if (search != searching || !searching.Listening)
            {
                return;
            }
            if (choice.TryChoose(out ulong winner) && searching.Heard.TryGetValue(winner, out HeardPrinter? printer))
            {
                heard = printer;
                // Set under the lock so OnHeard stops feeding this search before the result is
                // handed over.
                searching.Listening = false;
            }
        }
        if (heard is null)
        {
            return;
        }
        // The result is completed outside the lock. Because the TaskCompletionSource runs
        // continuations asynchronously, the add does not resume inline on this thread.
        searching.Chosen.TrySetResult(heard);
        UpdateScan();
    }

    /// <summary>One add's search: whether it's still listening, every printer heard by Bluetooth address, and the one chosen.</summary>
    private sealed class Search
    {
        public bool Listening { get; set; } = true;
        public Dictionary<ulong, HeardPrinter> Heard { get; } = [];
        /// <summary>
        /// The add resumes on another thread, not inside whoever completes or cancels this source.
        /// </summary>
        public TaskCompletionSource<HeardPrinter> Chosen { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void OnHeard(HeardPrinter heard)
    {
        PrinterConnection? connection = null;
        Search? searching = null;
        string? note = null;
        string described = $"{heard.Name} {Words.Show(heard.Address)}, {heard.Rssi} dBm";
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // A kept printer that is heard is passed on to its own connection. It never takes part
            // in an add.
            if (choice.Kept.Contains(heard.Address))
            {
                connection = connections.Values.FirstOrDefault(each => each.Address == heard.Address);
            }
            else if (search is { } current)
            {
                // Once a printer has been chosen, further hearings for this search are dropped.
                if (!current.Listening)
                {
                    return;
                }
                PrinterChoice<ulong>.Verdict verdict = choice.Heard(heard.Address, heard.Rssi);
                // Only the first hearing of an address is logged. Later hearings just replace what
                // was heard from it.
                bool first = !current.Heard.ContainsKey(heard.Address);
                current.Heard[heard.Address] = heard;
                if (verdict is PrinterChoice<ulong>.Verdict.StartListening)
                {
                    searching = current;
                    note = $"Heard {described}: listening for others nearby";
                }
                else if (first)
                {
                    note = $"Heard {described}";
                }
            }
            else if (ignored.Add(heard.Address))
            {
                note = $"Heard {described}: not one of this PC's printers";
            }
        }
        connection?.Heard(heard.Type);
        if (note is not null)
        {
            Log(note);
        }
        if (searching is not null)
        {
            // Not awaited: the chooser runs on its own while this Bluetooth callback returns.
            ChooseAfterListeningAsync(searching);
        }
    }

    /// <summary>
    /// Keeps the hearing going while an add is still listening, or while a kept printer wants hearing and none is printing;
    /// otherwise the hearing stops.
    /// </summary>
    private void UpdateScan()
    {
        bool wanted;
        bool starting;
        lock (gate)
        {
            // An add that is listening always keeps hearing on. Otherwise hearing needs a kept
            // printer that wants it and no printer printing at the time.
            wanted = started && !disposed && radio.IsOn && ((search is { } searching && searching.Listening) || (connections.Values.Any(each => each.WantsHearing) && !connections.Values.Any(each => each.IsPrinting)));
            // listening records whether hearing was on at the last update, so the "Looking for"
            // line and the clearing of ignored only happen when hearing actually restarts.
            starting = wanted && !listening;
            listening = wanted;
            if (starting)
            {
                ignored.Clear();
            }
        }
        if (!wanted)
        {
            scanner.Stop();
            return;
        }
        if (starting)
        {
            Log($"Looking for {PrinterName.Looking}");
        }
        scanner.Start();
    }

    private async Task TickAsync(CancellationToken stop)
    {
        DateTimeOffset last = DateTimeOffset.Now;
        while (true)
        {
            try
            {
                await Task.Delay(Tick, stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            DateTimeOffset now = DateTimeOffset.Now;
            // Example: ticks due at 10:00:00 and 10:00:02 that actually run at 10:00:00 and
            // 10:05:00 leave a 5 minute gap, which is over the 30 s limit, so every printer is
            // checked soon.
            if (now - last > Asleep)
            {
                // A gap this long between ticks means the PC slept or the process stalled: every printer is checked again.
                List<PrinterConnection> all;
                lock (gate)
                {
                    all = [.. connections.Values];
                }
                Log($"The PC was asleep, or stalled, for about {(now - last).TotalMinutes:0.0} minutes: checking the printers answer");
                foreach (PrinterConnection each in all)
                {
                    each.CheckSoon();
                }
            }
            last = now;
            // Called every tick so hearing follows WantsHearing and IsPrinting as they change.
            UpdateScan();
        }
    }

    private bool IsKept(PrinterConnection connection)
    {
        lock (gate)
        {
            // The references are compared, so a connection being tried during an add, or one
            // already forgotten, raises nothing.
            return connections.TryGetValue(connection.Id, out PrinterConnection? kept) && kept == connection;
        }
    }

    private void OnConnectionChanged(PrinterConnection connection)
    {
        // Hearing is updated for every connection, kept or not, since any of them can affect
        // IsPrinting or WantsHearing.
        UpdateScan();
        if (IsKept(connection))
        {
            Raise(Changed);
        }
    }

    private void OnConnected(PrinterConnection connection)
    {
        if (IsKept(connection))
        {
            Raise(PrinterConnected, connection.Id);
        }
    }

    private void OnStatus(PrinterConnection connection)
    {
        StatusReading? reading = connection.Reading;
        if (reading is null)
        {
            return;
        }
        HubReading.Shown shown = HubReading.From(reading.Status, reading.ReadAt, reading.ReadAt).WhatTheHubShows;
        bool displayChanged;
        lock (gate)
        {
            // A connection that's no longer the kept one for its printer doesn't report.
            if (!connections.TryGetValue(connection.Id, out PrinterConnection? current) || current != connection)
            {
                return;
            }
            // Changed is raised for every reading. ShownStatusChanged is raised only when what the
            // hub shows differs from the last one stored.
            displayChanged = !this.shown.TryGetValue(connection.Id, out HubReading.Shown previous) || previous != shown;
            this.shown[connection.Id] = shown;
        }
        Raise(Changed);
        if (displayChanged)
        {
            Raise(ShownStatusChanged, connection.Id);
        }
    }

    private void OnRadioChanged()
    {
        UpdateScan();
        Raise(Changed);
    }

    private KeptPrinters Copy()
    {
        return new KeptPrinters(kept.Printers) { OnOtherDevices = kept.OnOtherDevices };
    }

    private void Save()
    {
        using (saving.EnterScope())
        {
            KeptPrinters snapshot;
            lock (gate)
            {
                snapshot = Copy();
            }
            try
            {
                save(snapshot);
            }
            catch (Exception thrown)
            {
                Log("Couldn't save the printers: " + Words.Of(thrown));
            }
        }
    }

    private void Log(string line)
    {
        // A failing log callback is swallowed, so logging can never break the caller.
        try
        {
            log(line);
        }
        catch (Exception)
        {
        }
    }

    private void Raise(Action? handler)
    {
        // A listener that throws is logged, so one failing handler can't break a Bluetooth
        // callback or the steps after the Raise.
        try
        {
            handler?.Invoke();
        }
        catch (Exception thrown)
        {
            Log("Something listening to the printers failed: " + Words.Of(thrown));
        }
    }

    private void Raise(Action<string>? handler, string id)
    {
        try
        {
            handler?.Invoke(id);
        }
        catch (Exception thrown)
        {
            Log("Something listening to the printers failed: " + Words.Of(thrown));
        }
    }
}
