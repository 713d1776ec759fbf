using System.Diagnostics.CodeAnalysis;

namespace LantaLin.Core.Protocol;

/// <summary>
/// Decides what to do with each printer a scan hears. A printer
/// already kept is connected to at once. While adding, new
/// printers heard are gathered for a listening window, and the
/// strongest signal among them is chosen when it closes.
/// </summary>
public sealed class PrinterChoice<TId> where TId : notnull
{
    private readonly HashSet<TId> kept;
    private readonly List<(TId Id, int Rssi)> heard = [];

    public PrinterChoice(IEnumerable<TId>? kept = null)
    {
        // Copying into a new set means later changes to the caller's collection do not reach this
        // one, and duplicates collapse.
        this.kept = new HashSet<TId>(kept ?? []);
        // With nothing kept there is nothing to connect to, so adding starts at once.
        IsAdding = this.kept.Count == 0;
    }

    /// <summary>The printers answered, without more asking.</summary>
    public IReadOnlySet<TId> Kept => kept;

    /// <summary>
    /// Whether a printer not <see cref="Kept"/> answers a
    /// scan, and so whether there is anything to ask about
    /// at all.
    /// </summary>
    public bool IsAdding { get; private set; }

    /// <summary>
    /// What hearing one should mean now.
    /// </summary>
    public Verdict Heard(TId id, int rssi)
    {
        // A kept printer connects even while adding is on.
        if (kept.Contains(id))
            return new Verdict.Connect(id);

        if (!IsAdding)
            return new Verdict.Ignore();

        // A reading of 127 ranks below every other reading, so that printer wins only if nothing
        // else was heard.
        var strength = rssi == 127 ? int.MinValue : rssi;

        // A printer heard again keeps its strongest reading and does not add an entry.
        if (heard.FindIndex(each => EqualityComparer<TId>.Default.Equals(each.Id, id)) is >= 0 and var at)
        {
            heard[at] = (id, Math.Max(heard[at].Rssi, strength));
            return new Verdict.KeepListening();
        }

        heard.Add((id, strength));
        // Only the first new printer heard opens the window; later ones join it.
        return heard.Count == 1
            ? new Verdict.StartListening()
            : new Verdict.KeepListening();
    }

    /// <summary>
    /// What the window closing from here picks, the stronger
    /// claim standing. Clears either way, so the next window
    /// begins empty.
    /// </summary>
    public bool TryChoose([MaybeNullWhen(false)] out TId chosen)
    {
        // The finally clears the list on both outcomes, including when nothing was heard.
        try
        {
            if (!IsAdding || heard.Count == 0)
            {
                chosen = default;
                return false;
            }
            // The strict comparison lets the earliest heard win a tie.
            var best = heard[0];
            foreach (var each in heard.Skip(1))
                if (each.Rssi > best.Rssi)
                    best = each;
            chosen = best.Id;
            return true;
        }
        finally
        {
            heard.Clear();
        }
    }

    /// <summary>
    /// The app's answer to the ask to connect: keep this one
    /// from now on, and stop asking for others.
    /// </summary>
    public void Keep(TId id)
    {
        kept.Add(id);
        IsAdding = false;
        heard.Clear();
    }

    /// <summary>Starts asking for new printers, with a fresh listening window.</summary>
    public void Add()
    {
        IsAdding = true;
        heard.Clear();
    }

    /// <summary>New ones stop being asked for.</summary>
    public void StopAdding()
    {
        // With nothing kept, adding stays on, as at construction.
        IsAdding = kept.Count == 0;
        heard.Clear();
    }

    /// <summary>Forgets one printer; the remainder still answer unasked.</summary>
    public void Forget(TId id)
    {
        kept.Remove(id);
        // Forgetting the last kept printer turns adding back on.
        if (kept.Count == 0)
            IsAdding = true;
        heard.Clear();
    }

    /// <summary>
    /// The underlying radio dropped, so what it said about
    /// anything is gone. Keeping is not.
    /// </summary>
    public void Reset()
    {
        // Kept printers and the adding state are left as they are.
        heard.Clear();
    }

    /// <summary>How long to listen for other new printers once the first is heard.</summary>
    public static readonly TimeSpan Listening = TimeSpan.FromSeconds(3);

    /// <summary>What a heard printer is answered with.</summary>
    public abstract record Verdict
    {
        public sealed record Connect(TId Id) : Verdict;
        public sealed record Ignore : Verdict;
        public sealed record StartListening : Verdict;
        public sealed record KeepListening : Verdict;
    }
}
