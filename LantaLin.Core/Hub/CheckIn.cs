/*
 * Check-in results as nested records; each case carries only the data that its outcome needs.
 */
namespace LantaLin.Core.Hub;

public abstract record CheckIn
{
    public sealed record Done(int Printed, int Left, int WaitingForApproval) : CheckIn;

    public sealed record Unlinked : CheckIn;

    public sealed record Moved(Uri To) : CheckIn;

    public sealed record Failed(string Message) : CheckIn;
}
