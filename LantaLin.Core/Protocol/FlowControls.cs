namespace LantaLin.Core.Protocol;

/// <summary>
/// What the printer says about its own buffer: a reply to
/// command <c>AE</c> whose first payload byte is <c>00</c> when
/// the buffer is full and <c>10</c> when it has emptied.
/// </summary>
public static class FlowControls
{
    /// <summary>
    /// The flow control a reply carries, or null when it is not
    /// one.
    /// </summary>
    public static FlowControl? From(Reply reply) => reply switch
    {
        { Command: 0xAE, Payload.Length: > 0 } when reply.Payload[0] == 0 => FlowControl.Full,
        { Command: 0xAE, Payload.Length: > 0 } when reply.Payload[0] == 0x10 => FlowControl.Emptied,
        _ => null,
    };

    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(3);
}
