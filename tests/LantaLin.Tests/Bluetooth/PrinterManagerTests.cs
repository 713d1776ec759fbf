/*
 * Exercises PrinterManager against the simulated radio and printers. Each test starts from
 * SimulatedBluetooth.Reset and builds a manager whose save callback records every saved
 * KeptPrinters. Each then asserts on what the simulated printer received or reports.
 * ConnectedAsync keeps one printer as p1 at intensity 80, starts the manager and polls with Until
 * until the link is connected. The tests share static simulated state, so the Bluetooth collection
 * runs them one at a time.
 */
using LantaLin.Bluetooth;
using LantaLin.Core.Hub;
using LantaLin.Core.Ports;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;
using LantaLin.Stubs;
using LantaLin.Tests.Core;

namespace LantaLin.Tests.Bluetooth;

/// <summary>
/// Parallelization is off because SimulatedBluetooth is static and each test's constructor resets
/// it.
/// </summary>
[CollectionDefinition("Bluetooth", DisableParallelization = true)]
public class BluetoothCollection;

/// <summary>PrinterManager as the program uses it, over the simulated radio and printers.</summary>
[Collection("Bluetooth")]
public sealed class PrinterManagerTests : IDisposable
{
    private readonly List<KeptPrinters> saved = [];
    private PrinterManager? manager;

    public PrinterManagerTests() => SimulatedBluetooth.Reset();

    public void Dispose() => manager?.Dispose();

    /// <summary>
    /// Each call replaces manager, so Dispose only disposes the latest one. saved.Add records every
    /// save the manager makes.
    /// </summary>
    private PrinterManager Manager(KeptPrinters kept) => manager = new PrinterManager(kept, saved.Add, _ => { });

    /// <summary>A manager keeping <paramref name="printer"/> at intensity 80, started and connected to it.</summary>
    private async Task<(PrinterManager, KeptPrinter)> ConnectedAsync(SimulatedPrinter printer)
    {
        var kept = new KeptPrinters();
        kept.Add("p1", printer.Address, 80);
        var started = Manager(kept);
        started.Start();
        await Until(() => started.Printers[0].Link == PrinterLink.Connected);
        return (started, started.Kept.Printer("p1")!);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms. The assert fails when waited reaches 15,000, that is after 300 polls.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 15_000, "It never happened.");
            await Task.Delay(50);
        }
    }

    private static PrintJob Job(int rows) => new("Note", Pictures.Rows(rows), PrintSource.Hub);

    [Fact]
    public async Task AddingKeepsTheStrongestHeardConnectsAndFeedsIt()
    {
        // The speaker is the strongest advertiser, but the assertions below expect only the
        // strongest MXW01 to be added.
        var weak = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -80);
        var strong = SimulatedBluetooth.AddPrinter("MXW01-B", 0xB2, -50);
        SimulatedBluetooth.AddPrinter("Speaker", 0xC3, -30);

        var added = await Manager(new KeptPrinters()).AddPrinterAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        Assert.Equal(strong.Address, added!.Address);
        Assert.True(strong.IsConnected);
        Assert.False(weak.IsConnected);
        // A newly added printer is fed 20 here, against 10 for FeedAsync in
        // StateFeedAndTheHubsView.
        Assert.Equal(20, strong.Fed);
        Assert.Equal(added, Assert.Single(saved[^1].Printers));
        Assert.Equal(PrinterLink.Connected, manager!.Printers[0].Link);
    }

    [Fact]
    public async Task NothingIsAddedWithBluetoothOff()
    {
        SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        SimulatedBluetooth.RadioOn = false;
        Assert.Null(await Manager(new KeptPrinters()).AddPrinterAsync(CancellationToken.None));
        Assert.False(manager!.BluetoothAvailable);
        Assert.Empty(saved);
    }

    [Fact]
    public async Task APrintArrivesRowForRowAtTheIntensityTheHeatAllows()
    {
        var printer = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        printer.Temperature = 55;
        var (connected, kept) = await ConnectedAsync(printer);
        var job = Job(60);

        await connected.PrintAsync(job, kept, CancellationToken.None);

        // The printer receives one blank row ahead of the job's rows, so a 60-row job arrives as
        // 61 rows.
        Assert.Equal([Scanline.Blank, .. job.Rows], printer.Rows.Select(row => Scanline.FromPacked(row)));
        // The intensity sent is what PrintheadHeat gives for the kept 80 at a temperature of 55,
        // not 80 itself.
        Assert.Equal(PrintheadHeat.Intensity(80, 55), printer.Intensity);
        Assert.Equal(55, connected.Readings["p1"].Status.Temperature);
    }

    [Fact]
    public async Task AFullPrinterPausesTheRowsSoFewAreLost()
    {
        var printer = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        (printer.RowsPerSecond, printer.BufferRows) = (300, 25);
        var (connected, kept) = await ConnectedAsync(printer);

        await connected.PrintAsync(Job(160), kept, CancellationToken.None);

        // 161 is the 160 rows plus the leading blank. Up to 15 of them may be lost.
        Assert.InRange(printer.Rows.Count, 161 - 15, 161);
    }

    [Fact]
    public async Task PaperMissingOrRunningOutFailsThePrint()
    {
        var printer = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        var (connected, kept) = await ConnectedAsync(printer);

        // With no paper the print fails as NoPaper. With 10 rows of paper, a 200-row job is
        // stopped by the printer partway.
        printer.PaperRows = 0;
        var none = await Assert.ThrowsAsync<PrintFailure>(() => connected.PrintAsync(Job(20), kept, CancellationToken.None));
        Assert.Equal(PrintFailure.Reason.NoPaper, none.Why);

        printer.PaperRows = 10;
        var stopped = await Assert.ThrowsAsync<PrintFailure>(() => connected.PrintAsync(Job(200), kept, CancellationToken.None));
        Assert.Equal(PrintFailure.Reason.StoppedByPrinter, stopped.Why);
    }

    [Fact]
    public async Task ADroppedLinkIsOpenedAgainAndPrints()
    {
        var printer = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        var (connected, kept) = await ConnectedAsync(printer);

        printer.Drop();
        await Until(() => connected.Printers[0].Link != PrinterLink.Connected);
        // The printer comes back 300 ms later, so PrintAsync starts while the link is down and the
        // manager has to reconnect on its own.
        _ = Task.Delay(300).ContinueWith(_ => printer.ComeBack());
        await connected.PrintAsync(Job(10), kept, CancellationToken.None);

        // 11 rows means the job's 10 plus the leading blank, with none sent twice across the
        // reconnection.
        Assert.Equal(11, printer.Rows.Count);
    }

    [Fact]
    public async Task StateFeedAndTheHubsView()
    {
        var printer = SimulatedBluetooth.AddPrinter("MXW01-A", 0xA1, -50);
        var (connected, _) = await ConnectedAsync(printer);
        // A kept id and null both give Ready while connected. An unknown id gives Gone.
        Assert.Equal(HubPrinterState.Ready, connected.State("p1"));
        Assert.Equal(HubPrinterState.Ready, connected.State(null));
        Assert.Equal(HubPrinterState.Gone, connected.State("nobody"));

        await connected.FeedAsync("p1");
        Assert.Equal(10, printer.Fed);

        printer.IsOn = false;
        await Until(() => connected.State("p1") == HubPrinterState.NotNow);
        // A manager with nothing kept answers NotNow for null.
        Assert.Equal(HubPrinterState.NotNow, new PrinterManager(new KeptPrinters(), _ => { }, _ => { }).State(null));
    }

    [Fact]
    public void RenameDefaultMoveIntensityAndForgetAreSaved()
    {
        var kept = new KeptPrinters();
        kept.Add("p1", 0xA1, 100);
        kept.Add("p2", 0xB2, 100);
        var printers = Manager(kept);
        var screen = printers.AddVirtual()!;

        Assert.True(printers.Rename("p2", "Desk"));
        // Renaming p1 fails because desk clashes with Desk regardless of case, as Problem also
        // reports for DESK.
        Assert.False(printers.Rename("p1", "desk"));
        Assert.NotNull(printers.Problem("p1", "DESK"));
        printers.MakeDefault(screen.Id);
        printers.Move("p1", 2);
        printers.SetIntensity("p2", 40);
        printers.Forget("p1");

        // A second virtual printer is refused while one is kept.
        Assert.Null(printers.AddVirtual());
        // Six saves come from the virtual printer, the rename, the default, the move, the
        // intensity and the forget. The failed rename and the refused virtual printer save
        // nothing.
        Assert.Equal(6, saved.Count);
        // Once p1 is forgotten, the screen printer comes first and p2 keeps its new name and
        // intensity 40.
        Assert.Equal([(screen.Id, screen.Name, 100), ("p2", "Desk", 40)], saved[^1].Printers.Select(each => (each.Id, each.Name, each.Intensity)));
        Assert.Equal([true, false], printers.Printers.Select(each => each.IsVirtual));
    }
}
