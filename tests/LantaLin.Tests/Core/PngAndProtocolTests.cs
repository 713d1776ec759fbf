/*
 * Tests the small pure pieces of printing and protocol. These are one-bit PNG encoding and
 * decoding, turning status bytes into PrinterStatus, decoding reply frames and reading print-end
 * and flow-control replies from them. The rest are the printhead heat rules, PrinterChoice's
 * choice of which printer to connect or add, and PrintJob validation.
 */
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

namespace LantaLin.Tests.Core;

public class PngAndProtocolTests
{
    [Fact]
    public void RowsWrittenAsPngReadBackTheSame()
    {
        var rows = Pictures.Rows(20);
        var png = OneBitPng.Encode(rows);
        Assert.Equal(rows, OneBitPng.Rows(png));
    }

    [Fact]
    public void RowsRefusesWhatIsNotAOneBitPngOf384()
    {
        Assert.Throws<FormatException>(() => OneBitPng.Rows("not a png at all"u8));
        var png = OneBitPng.Encode(Pictures.Rows(2));
        // In a PNG the IHDR width starts at byte 16 and is big-endian, so byte 19 is its low byte.
        // Writing 200 there makes the width something other than 384.
        png[16 + 3] = 200;                                   // the width in the header
        Assert.Throws<FormatException>(() => OneBitPng.Rows(png));
        // Cut to 40 bytes, the picture data is missing, so the PNG is refused.
        Assert.Throws<FormatException>(() => OneBitPng.Rows(png[..40]));
    }

    [Fact]
    public void StatusReadsStateBatteryHeatAndProblem()
    {
        // Three bytes are too few for a status and give null.
        Assert.Null(PrinterStatus.From([0, 0, 0]));
        // Bytes 3 and 4 are read as battery 80 and temperature 30. With byte 0 and byte 6 both 0
        // there is no problem.
        var fine = PrinterStatus.From([0, 0, 0, 80, 30, 0, 0, 9])!;
        Assert.Equal((PrinterState.Standby, 80, 30, (PrinterProblem?)null), (fine.State, fine.Battery, fine.Temperature, fine.Problem));
        // Byte 6 set to 1 with byte 0 at 0 reads as out of paper.
        var empty = PrinterStatus.From([0, 0, 0, 80, 30, 0, 1, 9])!;
        Assert.True(empty.IsOutOfPaper);
        // With byte 0 at 1, the problem is Other with byte 7 (7) as its code, and it does not
        // count as out of paper even though byte 6 is 1.
        var odd = PrinterStatus.From([1, 0, 0, 80, 30, 0, 1, 7])!;
        Assert.Equal((PrinterProblem.Other, (byte)7, false), (odd.Problem!.Value, odd.OtherCode, odd.IsOutOfPaper));
    }

    [Fact]
    public void ReplyDecodesItsFrameAndRefusesOthers()
    {
        // A frame starts 0x22 0x21 followed by the command byte. The declared length of 2 takes
        // payload [1, 2], and the trailing 0xFF is not part of the payload.
        Assert.Equal(new Reply(0xA1, [1, 2]), Reply.Decode([0x22, 0x21, 0xA1, 0, 2, 0, 1, 2, 0xFF]));
        // A frame declaring 5 payload bytes but holding fewer, or one whose header bytes are
        // swapped, gives null.
        Assert.Null(Reply.TryDecode([0x22, 0x21, 0xA1, 0, 5, 0, 1]));
        Assert.Null(Reply.TryDecode([0x21, 0x22, 0xA1, 0, 0, 0]));
        // A 0xAA reply's byte says how a print ended: 0xFF is Stopped and 0 is Finished. A 0xAE
        // reply's byte gives flow control: 0 is Full and 0x10 is Emptied.
        Assert.Equal(PrintEnd.Stopped, PrintEnds.From(new Reply(0xAA, [0xFF])));
        Assert.Equal(PrintEnd.Finished, PrintEnds.From(new Reply(0xAA, [0])));
        Assert.Equal(FlowControl.Full, FlowControls.From(new Reply(0xAE, [0])));
        Assert.Equal(FlowControl.Emptied, FlowControls.From(new Reply(0xAE, [0x10])));
    }

    [Fact]
    public void HeatLightensTheSettingAndSaysWhenToCool()
    {
        // Setting 80 at temperature 55 is lightened to 40, setting 150 is capped at 100, and at 90
        // the intensity drops to 0.
        Assert.Equal(40, PrintheadHeat.Intensity(80, 55));
        Assert.Equal(100, PrintheadHeat.Intensity(150, 20));
        Assert.Equal(0, PrintheadHeat.Intensity(80, 90));
        Assert.Equal(70, PrintheadHeat.Intensity(70, 200));
        // Cooling is needed from 65 up, and overheated gives TooHot whatever the temperature.
        Assert.True(PrintheadHeat.MustCool(65));
        Assert.False(PrintheadHeat.MustCool(64));
        Assert.Equal(PrintheadHeat.Range.Hot, PrintheadHeat.RangeOf(55));
        Assert.Equal(PrintheadHeat.Range.TooHot, PrintheadHeat.RangeOf(20, overheated: true));
    }

    [Fact]
    public void ChoiceConnectsKeptAndPicksTheStrongestNew()
    {
        // Printer 1 is kept, so the choice starts out not adding.
        var choice = new PrinterChoice<int>([1]);
        Assert.False(choice.IsAdding);
        // A kept printer is connected even with a weak signal (-80), while an unknown one is
        // ignored however strong it is, as long as the choice is not adding.
        Assert.IsType<PrinterChoice<int>.Verdict.Connect>(choice.Heard(1, -80));
        Assert.IsType<PrinterChoice<int>.Verdict.Ignore>(choice.Heard(2, -40));
        choice.Add();
        // Once adding, the first new printer heard starts the listening window and later ones
        // extend it.
        Assert.IsType<PrinterChoice<int>.Verdict.StartListening>(choice.Heard(2, -70));
        Assert.IsType<PrinterChoice<int>.Verdict.KeepListening>(choice.Heard(3, 127));
        Assert.IsType<PrinterChoice<int>.Verdict.KeepListening>(choice.Heard(4, -50));
        // The strongest signal wins: -50 beats the 127 reading. A second TryChoose finds nothing,
        // because the first one used up the window.
        Assert.True(choice.TryChoose(out var chosen));
        Assert.Equal(4, chosen);
        Assert.False(choice.TryChoose(out _));
        choice.Keep(4);
        choice.Forget(1);
        choice.Forget(4);
        // With no kept printers left, the choice is adding again.
        Assert.True(choice.IsAdding);
    }

    [Fact]
    public void JobsThatAreBlankOrTooLongAreInvalid()
    {
        var blank = new PrintJob("t", [Scanline.Blank], PrintSource.Window);
        Assert.Equal(PrintFailure.Reason.NothingToPrint, Assert.Throws<PrintFailure>(blank.Validate).Why);
        // MaxRows + 1 rows fails as an invalid job, and the message names 8001 rows, so MaxRows is
        // 8000.
        var tall = new PrintJob("t", Pictures.Rows(PrintJob.MaxRows + 1), PrintSource.Window);
        var failure = Assert.Throws<PrintFailure>(tall.Validate);
        Assert.True(failure.IsInvalidJob);
        Assert.Contains("8001 rows", failure.Message);
        Assert.Contains("Desk", new PrintFailure(PrintFailure.Reason.UnknownPrinter, 0, "Desk").Message);
    }
}
