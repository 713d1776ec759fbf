namespace LantaLin.Bluetooth;

/// <summary>
/// What keeping a printer connected calls for next, decided from a snapshot of its connection.
/// </summary>
internal static class Upkeep
{
    /// <summary>Heard within this long, a printer counts as nearby and advertising.</summary>
    public static readonly TimeSpan HeardRecently = TimeSpan.FromSeconds(10);

    /// <summary>A connected printer is asked for its status this often.</summary>
    public static readonly TimeSpan StatusEvery = TimeSpan.FromSeconds(30);

    /// <summary>How long Windows has to connect a dropped printer again by itself.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    /// <summary>The least time between two tries at opening it.</summary>
    public static readonly TimeSpan Spacing = TimeSpan.FromSeconds(10);

    public enum Step
    {
        Nothing,
        Open,
        Refresh,
        AskStatus,
    }

    /// <summary>The connection as it stands; Open is whether there is a link at all.</summary>
    public sealed record Facts(
        bool Open,
        bool Connected,
        bool Stale,
        DateTimeOffset? DroppedAt,
        DateTimeOffset? HeardSince,
        DateTimeOffset? HeardLast,
        DateTimeOffset? TriedOpen,
        DateTimeOffset? AskedStatus,
        bool CheckNow);

    public static Step Next(Facts facts, DateTimeOffset now)
    {
        // Windows connected it again by itself: its services are read again.
        if (facts.Open && facts.Stale)
            return Step.Refresh;

        if (facts.Connected)
            return facts.CheckNow || facts.AskedStatus is not { } asked || now - asked >= StatusEvery ? Step.AskStatus : Step.Nothing;

        var heard = facts.HeardLast is { } last && now - last <= HeardRecently;
        var spaced = facts.TriedOpen is not { } tried || now - tried >= Spacing;
        if (!heard || !spaced)
            return Step.Nothing;

        // A link Windows still holds gets a grace, from when the printer is heard advertising, to
        // come back by itself before it is opened from the start; with no link, a printer heard
        // is opened at once.
        return !facts.Open || facts.HeardSince is not { } since || now - since >= Grace ? Step.Open : Step.Nothing;
    }
}
