namespace LantaLin.Core.Protocol;

/// <summary>
/// What the printer says when a print ends: a reply to command
/// <c>AA</c>, whose first payload byte is <c>FF</c> when the
/// print failed.
/// </summary>
public static class PrintEnds
{
    /// <summary>Where a completed send is acknowledged.</summary>
    public static PrintEnd? From(Reply reply) => reply.Command switch
    {
        0xAA => reply.Payload.Length > 0 && reply.Payload[0] == 0xFF ? PrintEnd.Stopped : PrintEnd.Finished,
        _ => null,
    };
}
