/*
 * Tests the pure decision function Upkeep.Next, which takes a snapshot of the link's facts and the
 * current time and returns a single step: refresh, ask for status, open, or do nothing. The Next
 * helper turns ages in seconds into timestamps before one fixed clock, so each assertion reads as
 * a scenario.
 */
using LantaLin.Bluetooth;

namespace LantaLin.Tests.Bluetooth;

public class UpkeepTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    private static Upkeep.Step Next(bool open = false, bool connected = false, bool stale = false, int? dropped = null,
        int? heardSince = null, int? heardLast = null, int? tried = null, int? asked = null, bool checkNow = false)
    {
        // Turns "seconds ago" into a time before Now, so dropped: 3 becomes Now minus 3 s; null
        // stays null and means the event never happened.
        DateTimeOffset? Ago(int? seconds) => seconds is { } value ? Now.AddSeconds(-value) : null;
        return Upkeep.Next(new Upkeep.Facts(open, connected, stale, Ago(dropped), Ago(heardSince), Ago(heardLast), Ago(tried), Ago(asked), checkNow), Now);
    }

    [Fact]
    public void AStaleLinkIsRefreshedAndAConnectedOneAskedInTurn()
    {
        Assert.Equal(Upkeep.Step.Refresh, Next(open: true, stale: true, dropped: 3));
        // A connected link asked 1 s ago is left alone unless checkNow forces a question. At 31 s
        // it is asked again, so the status interval lies between those ages.
        Assert.Equal(Upkeep.Step.Nothing, Next(open: true, connected: true, asked: 1));
        Assert.Equal(Upkeep.Step.AskStatus, Next(open: true, connected: true, asked: 1, checkNow: true));
        Assert.Equal(Upkeep.Step.AskStatus, Next(open: true, connected: true, asked: 31));
    }

    [Fact]
    public void APrinterHeardIsOpenedAfterTheGraceAndSpacing()
    {
        Assert.Equal(Upkeep.Step.Nothing, Next());
        Assert.Equal(Upkeep.Step.Open, Next(heardSince: 1, heardLast: 0));
        // An open attempt 2 s ago holds back another one, even though the printer was just heard.
        Assert.Equal(Upkeep.Step.Nothing, Next(heardSince: 1, heardLast: 0, tried: 2));
        // A printer last heard 20 s ago is not opened.
        Assert.Equal(Upkeep.Step.Nothing, Next(heardSince: 30, heardLast: 20));
        // After a drop 20 s ago, hearing the printer for only 2 s is not enough, but 12 s is. A
        // grace period after a drop is counted from when hearing began.
        Assert.Equal(Upkeep.Step.Nothing, Next(open: true, dropped: 20, heardSince: 2, heardLast: 0));
        Assert.Equal(Upkeep.Step.Open, Next(open: true, dropped: 20, heardSince: 12, heardLast: 0));
    }
}
