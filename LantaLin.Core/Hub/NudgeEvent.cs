namespace LantaLin.Core.Hub;

/// <summary>What the nudge socket is telling the client.</summary>
public abstract record NudgeEvent
{
    /// <summary>
    /// Nudge carries no data, and NotListening is the only case with a reason.
    /// </summary>
    public sealed record Listening : NudgeEvent;
    public sealed record NotListening(string Reason) : NudgeEvent;
    public sealed record Nudge : NudgeEvent;
}
