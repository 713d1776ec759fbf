/*
 * Defines the single exception the hub client raises; each static factory pairs a Reason, which
 * callers can switch on, with a ready-to-show message, and only Refused also carries the hub's
 * status code.
 */
namespace LantaLin.Core.Hub;

/// <summary>
/// Everything the hub said, as the things this client can react to.
/// </summary>
public sealed class HubError : Exception
{
    public enum Reason { Unlinked, Gone, LinkExpired, PairingExpired, Refused, Unreachable }

    /// <summary>
    /// Private, so instances come only from the factories; Status stays 0 for every reason except
    /// Refused.
    /// </summary>
    private HubError(Reason why, string message, int status = 0, Exception inner = null) : base(message, inner)
    {
        Why = why;
        Status = status;
    }

    public Reason Why { get; }
    public int Status { get; }

    public static HubError Unlinked() =>
        new(Reason.Unlinked, "This PC isn't linked to the hub any more.");
    public static HubError Gone() =>
        new(Reason.Gone, "That print is gone.");
    public static HubError LinkExpired() =>
        new(Reason.LinkExpired, "That link has been used or has expired. Type /print link in Slack for a new one.");
    public static HubError PairingExpired() =>
        new(Reason.PairingExpired, "That code has been used or has run out. Sign in again for a new one.");
    public static HubError Refused(int status, string message) =>
        new(Reason.Refused, message, status);
    /// <summary>
    /// Keeps the underlying exception as inner, with the reason appended to a fixed prefix.
    /// </summary>
    public static HubError Unreachable(string reason, Exception inner = null) =>
        new(Reason.Unreachable, "Couldn't reach the hub: " + reason, inner: inner);
}
