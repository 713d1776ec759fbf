using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Microsoft.Win32;
using LantaLin.Bluetooth;
using LantaLin.Core;
using LantaLin.Core.Hub;
using LantaLin.Core.History;
using LantaLin.Core.Ports;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

namespace LantaLin;

/// <summary>
/// Everything the window shows, and the one place state lives (on the UI thread). <see cref="PrintManager"/> signs in,
/// keeps prints, and hands one to the printer; <see cref="PrinterManager"/> finds the printers. The pages just bind here.
/// </summary>
internal sealed class AppModel : IDisposable
{
    private readonly AppSettings settings;
    private readonly HubNotifications notifications = new();
    private readonly Lock gate = new();
    /// <summary>
    /// Decisions given while no agent exists wait here until StartAgent replays them. The gate
    /// guards this list and signingIn.
    /// </summary>
    private readonly List<(string Id, HubDecision Decision)> early = [];
    /// <summary>App updates are a UI concern (a toast and a note in Settings), not printing ones.</summary>
    public Updates Updates { get; } = new();
    private HubClient? client;
    private HubAgent? agent;
    private CancellationTokenSource? signingIn;

    /// <summary>"Connected: ..." another printer keeps at the hub, or none.</summary>
    public string HubStatus { get; private set; } = "";
    /// <summary>Prints that are, or were, waiting for a decision here, on the PC's clock. Hub mode keeps none.</summary>
    public IReadOnlyList<HubPrint> Waiting { get; private set; } = [];
    /// <summary>Printers another PC of yours expects to find, the most recent first.</summary>
    public IReadOnlyList<HubOtherPrinter> OtherPrinters { get; private set; } = [];

    /// <summary>The print book, the connection, and which printers are nearby and what each leaves out.</summary>
    public AppModel(Options options)
    {
        settings = AppSettings.Load();
        if (options.Hub is { } hub) settings.Hub = hub;                // one run only; the settings file keeps the chosen hub
        // This is fire-and-forget. DecideAsync catches HubError itself, and any other exception is
        // left on the discarded task.
        notifications.OnDecide = (id, decision) => _ = DecideAsync(id, decision);
        notifications.OnOpenInbox = OpenInbox;
        History = new PrintHistory(Storage.HistoryFolder);
        History.Changed += Change;

        Printers = new PrinterManager(settings.Printers, kept => { settings.Printers = kept; settings.Save(); }, AppLog.Line);
        Printers.Changed += Change;
        // A printer answering right after you pair or turn it on: no reason to wait for the next poll.
        Printers.PrinterConnected += _ => agent?.Nudge();
        // Whoever has the name cleared for use wants it, not whoever walked past first.
        Printers.ShownStatusChanged += _ => agent?.Nudge();
        // Back from sleep: set transports' reconnection clocks and the hub's check-in to now and try at once, rather than
        // waiting out the backoff - that is the seconds-long gap after waking with the printer on.
        SystemEvents.PowerModeChanged += (_, change) =>
        {
            if (change.Mode == PowerModes.Resume) { AppLog.Line("Woke up."); agent?.Nudge(); }
        };
    }

    /// <summary>Raised whenever anything the window shows has changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// The one watcher of nearby printers, kept up for as long as the window exists, and the connections to the ones
    /// this PC printed through. They, and their readings, are the same whatever is being told.
    /// </summary>
    public PrinterManager Printers { get; }

    /// <summary>Every print this PC has gone for, by when and through what.</summary>
    public PrintHistory History { get; }

    /// <summary>Whoever shows a print on the screen, once a <see cref="MainWindow"/> is listening; for prints with no printer.</summary>
    public Func<PrintJob, Task>? ShowOnScreen { get; set; }

    /// <summary>A toast when another PC's print goes through, shown or not; everything else that arrives is asked about.</summary>
    public bool NotifyPrinted
    {
        get => settings.NotifyPrinted;
        set { settings.NotifyPrinted = value; settings.Save(); }
    }

    /// <summary>Who is signed in, or none.</summary>
    public HubPerson? Person => settings.Person;
    public Uri HubAddress => new(settings.Hub);
    /// <summary>Is the link to the hub up? Only meaningful on top of a <see cref="Person"/>.</summary>
    public bool Listening { get; private set; }
    /// <summary>The code shown in the sign-in window, while one is running.</summary>
    public HubPairing? Pairing { get; private set; }
    /// <summary>Why the last sign-in attempt failed, or null; cleared when a new one starts.</summary>
    public string? SignInProblem { get; private set; }
    /// <summary>The app's own version.</summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Turns the printers on and looks for them, starts the updater, and reconnects to the last hub. The window
    /// rebinds to this from then on.
    /// </summary>
    public void Start()
    {
        AppLog.Line($"LantaLin {Version} starting, on Windows {Environment.OSVersion.Version}.");
        Pages.StartAtSignIn.OnStart(settings);
        Printers.Start();
        Updates.Changed += Change;
        Updates.Start();

        // The agent only starts when both a signed-in person and a stored token exist. Either one
        // alone leaves the PC idle until Sign in.
        if (settings.Person is not null && TokenStore.Load() is { } token) StartAgent(token);
    }

    /// <summary>
    /// Signs this PC in: shows the code, waits until it is typed on the hub and approved there, and checks in. May take a
    /// while; cancelled by <see cref="CancelSignIn"/> or by pressing Sign in again. Throws nothing; the outcome is on the
    /// properties.
    /// </summary>
    public async Task SignInAsync()
    {
        var cancel = new CancellationTokenSource();
        // The check and the claim happen together under the gate, so a second press can't start a
        // second pairing. CancelSignIn reads the same source.
        lock (gate)
        {
            if (signingIn is not null) return;        // already running; two windows aren't a good idea
            signingIn = cancel;
        }
        SignInProblem = null;
        try
        {
            // Pairing uses its own client with no token. The token-bearing client only exists once
            // StartAgent runs.
            Pairing = await HubPairing.StartAsync(new HubClient(HubAddress), Environment.MachineName, Version, settings.InstallId, cancellation: cancel.Token);
            Pairing.ProblemChanged += problem => { SignInProblem = problem; Change(); };
            AppLog.Line($"Pairing with {HubAddress.Host}: code shown.");
            Change();
            OpenPairingPage();

            switch (await Pairing.WaitAsync(cancel.Token))
            {
                case HubPairing.Outcome.Linked linked:
                    TokenStore.Save(linked.Account.Token);                 // before anything else: losing this loses nothing
                    settings.Person = linked.Account.Person;
                    settings.Hub = linked.Account.Hub;
                    settings.Save();
                    AppLog.Line($"Signed in to {HubAddress.Host}.");
                    StartAgent(linked.Account.Token);
                    break;
                case HubPairing.Outcome.Expired:
                    SignInProblem = "That code ran out before it was approved. Sign in again for a new one.";
                    break;
            }
        }
        catch (HubError e) { SignInProblem = e.Message; }
        catch (OperationCanceledException) { /* cancelled: nothing to report */ }
        finally
        {
            // This runs whatever the outcome, so Sign in can be pressed again afterwards and the
            // code stops showing.
            Pairing = null;
            lock (gate) signingIn = null;
            Change();
        }
    }

    /// <summary>Takes back the sign-in window that is showing this PC's code, if there is one.</summary>
    public void CancelSignIn()
    {
        lock (gate) signingIn?.Cancel();
    }

    /// <summary>Brings the browser back to the page with this PC's code, in case its window was closed.</summary>
    public void OpenPairingPage()
    {
        if (Pairing is { } pairing) Open(pairing.Page);
    }

    /// <summary>Signs this PC out: stops the link, unlinks here at the hub (best effort), and forgets everything waiting.</summary>
    public async Task SignOutAsync()
    {
        // The fields are cleared before the first await. Nudges and events during the stop then
        // find no agent, and DecideAsync calls in that window go to the early list.
        var stopping = agent;
        var hub = client;
        agent = null;
        client = null;
        if (stopping is not null) await stopping.StopAsync();
        // Unlinking needs the token-bearing client, taken before the field was cleared.
        try { if (hub is not null) await hub.UnlinkAsync(); }
        catch (HubError e) { AppLog.Line($"Unlinking: {e.Message}"); }    // the hub may be gone; signing out here is the point
        Forget("Signed out.");
    }

    /// <summary>"Check now": an immediate check-in and, with a print link up, the chance to collect a new print at once.</summary>
    public void CheckNow() => agent?.Nudge();

    /// <summary>
    /// Answers a waiting print, from a button on its notification or a page of your choice. A print handed over while
    /// nothing is checking in is taken anyway, so it isn't lost to the time it takes to wake the connection.
    /// </summary>
    public async Task DecideAsync(string id, HubDecision decision)
    {
        // There is no agent before sign-in finishes or after sign-out. The decision is queued
        // rather than dropped.
        if (agent is not { } running)
        {
            lock (gate) early.Add((id, decision));
            return;
        }
        try
        {
            await running.DecideAsync(id, decision);
            notifications.Forget(id);            // they are waiting no longer; a new event would correct a wrong guess anyway
            AppLog.Line($"Decided {decision} for print {id}.");
        }
        catch (HubError e)
        {
            AppLog.Line($"Deciding {decision} for print {id}: {e.Message}");
            if (e.Why == HubError.Reason.Gone) notifications.Forget(id);   // already decided, by you on another screen
        }
    }

    /// <summary>Opens the inbox in the browser.</summary>
    public void OpenInbox() => Open(new Uri(HubAddress, "/hub"));

    /// <summary>
    /// Checking in and the print link to go with it. The agent stays up for as long as this PC is signed in; waking up is
    /// its job, through <see cref="HubAgent.Nudge"/> and the everyday reconnection inside the client.
    /// </summary>
    private void StartAgent(string token)
    {
        client = new HubClient(HubAddress, token);
        agent = new HubAgent(client, new HubPrinter(this), Version,
            onCheckIn: CheckedInAsync, onListening: listening => { Listening = listening; Change(); return Task.CompletedTask; },
            onEvent: HubEventAsync);
        HubStatus = "Checking in…";
        agent.Start();

        List<(string Id, HubDecision Decision)> backlog;
        // Copy and clear under the gate, then replay outside it. The agent is set by now, so the
        // replays go straight to it and don't queue again.
        lock (gate) { backlog = [.. early]; early.Clear(); }
        foreach (var (id, decision) in backlog) _ = DecideAsync(id, decision);   // in the order they were given

        Change();
    }

    /// <summary>One check-in's outcome, shown in the window and kept where it happens.</summary>
    private async Task CheckedInAsync(CheckIn checkIn)
    {
        switch (checkIn)
        {
            case CheckIn.Done done:
                // This reads as, for example, "Checked in at 14:05, 3 printed, 1 waiting for a
                // printer." With both counts at zero it is just "Checked in at 14:05."
                HubStatus = $"Checked in at {DateTime.Now:HH:mm}"
                          + (done.Printed > 0 ? $", {done.Printed} printed" : "")
                          + (done.Left > 0 ? $", {done.Left} waiting for a printer" : "") + ".";
                break;
            case CheckIn.Unlinked:
                var stopping = agent;
                if (stopping is not null) await stopping.StopAsync();          // from inside its own callback: stopping is how it ends
                agent = null;
                client = null;
                Forget("The hub unlinked this PC. Sign in again to get prints.");   // forget's Change tells the window
                return;
            case CheckIn.Moved moved:
                AppLog.Line($"The hub moved for good, to {moved.To.Host}.");
                // HubAddress is derived from settings.Hub. Saving first means the StartAgent below
                // builds its client for the new address, reusing the same token.
                settings.Hub = moved.To.ToString();                            // where things are kept from now on
                settings.Save();
                var quitting = agent;
                if (quitting is not null) await quitting.StopAsync();          // from inside its own callback, as above
                // Moving keeps the sign-in: nothing is forgotten. StartAgent also replays anything
                // queued in the early list meanwhile.
                if (TokenStore.Load() is { } token) StartAgent(token);
                return;
            case CheckIn.Failed failed:
                HubStatus = failed.Message;
                break;
        }
        Change();
    }

    /// <summary>One stream event while checked in: the waiting list, a print that went, or the other printers.</summary>
    private async Task HubEventAsync(HubEvent hubEvent)
    {
        switch (hubEvent)
        {
            case HubEvent.Waiting waiting:
                // The hub sends the whole list each time, so it replaces what was here. Toasts for
                // prints no longer in it are removed.
                Waiting = waiting.All;
                notifications.KeepWaiting(waiting.All.Select(print => print.Id));
                if (waiting.New.Count > 0) AppLog.Line($"{waiting.New.Count} new print(s) waiting for approval.");
                foreach (var print in waiting.New)
                {
                    byte[]? picture = null;
                    // The agent is checked again for each print because it can stop during the
                    // await. A failed preview still leaves a toast, just without a picture.
                    try { if (agent is { } awake) picture = await awake.PreviewAsync(print.Id); }
                    catch (HubError e) { AppLog.Line($"No picture for waiting print {print.Id}: {e.Message}"); }
                    notifications.AnnounceWaiting(print, picture);
                    picture = null;          // first-in-first-out: one picture in memory at a time, not a batch's worth
                }
                break;
            case HubEvent.Printed printed:
                AppLog.Line($"Hub print {printed.Print.Id} {(printed.Simulated ? "shown" : "printed")}.");
                // Prints only shown on screen never raise a toast, whatever the setting.
                if (!printed.Simulated && settings.NotifyPrinted) notifications.AnnouncePrinted(printed.Print);
                break;
            case HubEvent.OtherPrinters others:
                OtherPrinters = others.Printers;
                Printers.SetOnOtherDevices([.. others.Printers.Select(printer => new KeptPrinters.Elsewhere(printer.Name, printer.On))]);
                break;
        }
        Change();
    }

    /// <summary>Removes what signing in keeps: the token, who is signed in, and whatever was waiting.</summary>
    private void Forget(string why)
    {
        // settings.Hub is left alone, so the next sign-in goes to the same hub.
        TokenStore.Delete();
        settings.Person = null;
        settings.Save();
        Waiting = [];
        notifications.Clear();
        OtherPrinters = [];
        Listening = false;
        HubStatus = why;
        AppLog.Line(why);
        Change();
    }

    /// <summary>
    /// Goes through the printer that is asked for, or the kept default when none is asked for, and keeps the print in
    /// History. A printer that only shows prints puts this one on screen instead. Throws when there is no such printer.
    /// </summary>
    public async Task<PrintOutcome> PrintAsync(PrintJob job, CancellationToken cancellation = default)
    {
        // An id that matches no kept printer fails as UnknownPrinter. No id and no default fails
        // as NoPrinter.
        var printer = (job.Printer is { } id ? Printers.Kept.Printer(id) : Printers.Kept.Default)
            ?? throw new PrintFailure(job.Printer is null ? PrintFailure.Reason.NoPrinter : PrintFailure.Reason.UnknownPrinter, 0, job.Printer);
        var name = new HistoryEntry.PrinterName(printer.Id, printer.Name);
        if (printer.IsVirtual)
            return await History.Submit(job, name, true, () => ShowOnScreen?.Invoke(job) ?? Task.CompletedTask);
        return await History.Submit(job, name, false, () => Printers.PrintAsync(job, printer, cancellation));
    }

    /// <summary>Prints a remembered print again, at <paramref name="printerId"/>, through the <b>same</b> path a fresh one takes: the one place deciding whether something here is printed this time or driven on screen (neither being a mode anyone picks to check a thing). From its picture on disk, still there and dithered, when there is one.</summary>
    public async Task ReprintAsync(HistoryEntry entry, string printerId)
    {
        // Rows is null once the entry's picture file is gone. The reprint can't go ahead then.
        var rows = History.Rows(entry);
        if (rows is null) throw new InvalidOperationException("Its picture has gone from History.");
        // Going through PrintAsync means the reprint gets its own History entry and the same
        // on-screen or printer choice as a fresh print.
        await PrintAsync(new PrintJob(entry.Title, rows, PrintSource.Window, entry.Sender, printerId));
    }

    private static void Open(Uri address)
    {
        // UseShellExecute is needed for a URL to open in the default browser. Without it the
        // address would be run as a program name and fail.
        try { Process.Start(new ProcessStartInfo(address.ToString()) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { AppLog.Line($"Couldn't open the browser: {e.Message}"); }
    }

    private void Change() => Changed?.Invoke();

    /// <summary>Stops checking in, waiting a little for it, and lets the printers go.</summary>
    public void Dispose()
    {
        // This blocks for at most two seconds. The printers are let go whether or not the agent
        // has finished stopping.
        agent?.StopAsync().Wait(TimeSpan.FromSeconds(2));
        Printers.Dispose();
    }

    /// What the inbox's HTTP API needs from this app: printers through the same path a print here takes, and prints
    /// through the same channels ours take.
    private sealed class HubPrinter(AppModel app) : IHubPrinter
    {
        /// <summary>
        /// Readings are judged against the time of the request, not a kept one.
        /// </summary>
        public Task<IReadOnlyList<HubListedPrinter>> PrintersAsync() => Task.FromResult(HubPrinters.Listed(app.Printers.Kept, app.Printers.Readings, DateTimeOffset.Now));
        public Task<HubPrinterState> StateAsync(string printer) => Task.FromResult(app.Printers.State(printer));
        public Task<PrintOutcome> PrintAsync(PrintJob job, CancellationToken cancellation) => app.PrintAsync(job, cancellation);
    }
}

/// <summary>How a printer and its status read in the window: a line, and the words the page keeps in step with it (in this column, where they start to matter).</summary>
internal static class Describe
{
    /// <summary>What one line should say about a printer's link and its latest reading, or that there is none.</summary>
    public static string Printer(PrinterView printer)
    {
        if (printer.IsVirtual) return "On screen";                            // it shows what is printed; there is nothing to be "not connected" at
        if (printer.Link == PrinterLink.Off) return "Not connected";
        if (printer.Link == PrinterLink.Connecting) return "Connecting…";

        // Battery is always listed once there is a status. For example: "Connected, out of paper,
        // hot, battery 40 %".
        var parts = new List<string> { printer.Printing ? "Printing" : "Connected" };
        if (printer.Status is { } status)
        {
            if (status.Problem == PrinterProblem.NoPaper) parts.Add("out of paper");
            // A reading of 65 or more, or the Overheated problem, reads "too hot to print". From 55 up
            // to 65 it reads "hot". The two never appear together.
            if (status.Problem == PrinterProblem.Overheated || status.Temperature >= PrintheadHeat.TooHot) parts.Add("too hot to print");
            else if (status.Temperature >= 55) parts.Add("hot");
            parts.Add($"battery {status.Battery} %");
        }
        return string.Join(", ", parts);
    }

    /// <summary>A moment as this page reads it: "Today at 14:05", "Yesterday at 14:05", or the full date.</summary>
    public static string When(DateTimeOffset date)
    {
        // Comparing in local time means "Today" follows the PC's calendar day, not the hub's.
        var local = date.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today) return $"Today at {local:HH:mm}";
        if (local.Date == today.AddDays(-1)) return $"Yesterday at {local:HH:mm}";
        // Anything older shows weekday, day, month and time, without the year.
        return local.ToString("ddd d MMM, HH:mm");
    }

    /// <summary>A length somebody typed, as people read one.</summary>
    public static string Length(double millimetres)
    {
        // Worked examples: 7.4 gives "7 mm", 255 gives "25.5 cm", 1234 gives "1.23 m". Rounding
        // can cross a step: 9.6 gives "10 mm".
        if (millimetres < 10) return $"{millimetres:0} mm";
        if (millimetres < 1000) return $"{millimetres / 10:0.#} cm";
        return $"{millimetres / 1000:0.##} m";
    }
}
