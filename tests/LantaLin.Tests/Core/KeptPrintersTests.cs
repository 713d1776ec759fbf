/*
 * Tests KeptPrinters, the printers kept on this device. It covers adding Bluetooth printers by
 * address up to a limit, a single virtual printer, and naming rules checked against local names
 * and names on other devices. It also covers ordering, intensity, forgetting and a JSON round
 * trip. Finally it tests HubPrinters.Listed, which turns the list and recent status readings into
 * the printers reported to the hub.
 */
using System.Text.Json;
using LantaLin.Core.Hub;
using LantaLin.Core.Protocol;

namespace LantaLin.Tests.Core;

public class KeptPrintersTests
{
    [Fact]
    public void AddKeepsOneAnAddressAndTenAtMost()
    {
        var kept = new KeptPrinters();
        var first = kept.Add("a", 1, 100)!;
        // A second id at the same address gives back the printer already kept, not a new one.
        Assert.Same(first, kept.Add("b", 1, 100));
        var second = kept.Add("c", 2, 150)!;
        Assert.NotEqual(first.Name, second.Name);
        // Intensity 150 is stored as 100. Together with -5 becoming 0 below, the range is 0 to
        // 100.
        Assert.Equal(100, second.Intensity);
        Assert.NotNull(kept.AddVirtual("v"));
        // Only one virtual printer can be kept.
        Assert.Null(kept.AddVirtual("w"));
        // Addresses 3 to 9 add seven more, making 9 Bluetooth printers plus the virtual one: 10,
        // which is full.
        for (ulong address = 3; address < 10; address++) Assert.NotNull(kept.Add($"x{address}", address, 50));
        Assert.True(kept.IsFull);
        Assert.Null(kept.Add("y", 99, 50));
        Assert.Equal(9, kept.Bluetooth.Count);
        // The first printer added is the default.
        Assert.True(kept.IsDefault("a"));
    }

    [Fact]
    public void NamesMustBeGivenAndFreeHereAndElsewhere()
    {
        var kept = new KeptPrinters { OnOtherDevices = [new KeptPrinters.Elsewhere("Kitchen", "LAPTOP")] };
        var one = kept.Add("a", 1, 100)!;
        var two = kept.Add("b", 2, 100)!;
        // A blank name is refused, and so is another printer's name in any letter case. A name
        // used on another device is refused with that device named in the message.
        Assert.NotNull(kept.Problem("a", "  "));
        Assert.NotNull(kept.Problem("a", two.Name.ToUpperInvariant()));
        Assert.Contains("LAPTOP", kept.Problem("a", "kitchen"));
        // Keeping a printer's own current name is not a problem.
        Assert.Null(kept.Problem("a", one.Name));
        Assert.False(kept.Rename("a", "Kitchen"));
        Assert.False(kept.Rename("nobody", "Desk"));
        // Rename trims the name; it returns false for a taken name or an unknown id.
        Assert.True(kept.Rename("a", "  Desk "));
        Assert.Equal("Desk", kept.Printer("a")!.Name);
        // Rename stores a new printer record, so a reference taken earlier still shows the old
        // name.
        Assert.Equal(one.Name, one.Name);                   // the old instance is left as it was
        Assert.NotEqual("Desk", one.Name);
    }

    [Fact]
    public void MoveIntensityForgetAndJsonRoundTrip()
    {
        var kept = new KeptPrinters();
        kept.Add("a", 1, 100);
        kept.Add("b", 2, 100);
        kept.AddVirtual("v");
        // Move puts the printer at the given index. An index past the end, such as 10, puts it
        // last.
        kept.Move("v", 0);
        Assert.Equal(["v", "a", "b"], kept.Printers.Select(each => each.Id));
        kept.Move("v", 10);
        Assert.Equal("v", kept.Printers[^1].Id);
        kept.SetIntensity("a", -5);
        Assert.Equal(0, kept.Printer("a")!.Intensity);
        kept.Forget("b");
        kept.OnOtherDevices = [new("Hall", "PC2")];

        // The round trip must keep the order, the other devices' printers, the virtual flag and
        // the virtual printer's null address.
        var back = JsonSerializer.Deserialize<KeptPrinters>(JsonSerializer.Serialize(kept))!;
        Assert.Equal(kept.Printers, back.Printers);
        Assert.Equal(kept.OnOtherDevices, back.OnOtherDevices);
        Assert.True(back.VirtualPrinter!.IsVirtual);
        Assert.Null(back.VirtualPrinter.Address);
    }

    [Fact]
    public void PrintersAreListedToTheHubInOrderWithTheirReadings()
    {
        var kept = new KeptPrinters();
        kept.Add("a", 1, 100);
        kept.AddVirtual("v");
        var now = DateTimeOffset.UnixEpoch.AddHours(1);
        var readings = new Dictionary<string, StatusReading>
        {
            ["a"] = new(new PrinterStatus(PrinterState.Standby, 40, 50, PrinterProblem.NoPaper), now.AddSeconds(-2.9)),
            ["v"] = new(new PrinterStatus(PrinterState.Standby, 40, 50, null), now),
            ["gone"] = new(new PrinterStatus(PrinterState.Standby, 40, 50, null), now),
        };

        // Readings for ids that are not kept, such as "gone", are ignored. The virtual printer is
        // listed without a reading even though one exists for it.
        var listed = HubPrinters.Listed(kept, readings, now);

        Assert.Equal([("a", true, false), ("v", false, true)], listed.Select(each => (each.Id, each.IsDefault, each.IsVirtual)));
        Assert.Equal(new HubReading(false, false, 50, false, 2), listed[0].Reading);
        Assert.Null(listed[1].Reading);
    }
}
