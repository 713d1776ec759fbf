/*
 * Exercises PrintHistory, which keeps entries and their pictures in a folder. Submit runs the
 * given print callback and records its outcome. Printing the same job again merges into one entry
 * with a count. Record, Delete and Clear raise Changed. A new PrintHistory on the same folder
 * reloads only the entries whose picture file still exists.
 */
using LantaLin.Core.History;
using LantaLin.Core.Printing;

namespace LantaLin.Tests.Core;

public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder,
    /// removed in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lantalin-history").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The shift gives different picture rows, so Job(1) and Job(2) are distinct jobs while two
    /// Job() calls count as a repeat.
    /// </summary>
    private static PrintJob Job(int shift = 0) => new("Note", Pictures.Rows(16, shift), PrintSource.Hub, "From Ann");

    [Fact]
    public async Task SubmitRecordsOutcomesAndCountsRepeats()
    {
        var history = new PrintHistory(folder);
        var printer = new HistoryEntry.PrinterName("p1", "Desk");
        Assert.Equal(PrintOutcome.Printed, await history.Submit(Job(), printer, false, () => Task.CompletedTask));
        Assert.Equal(PrintOutcome.Simulated, await history.Submit(Job(), printer, true, () => Task.CompletedTask));
        // Printing the same job twice leaves one entry with Count 2, and the outcome is taken from
        // the latest submission (Simulated).
        var entry = Assert.Single(history.Entries);
        Assert.Equal((2, HistoryOutcome.Simulated), (entry.Count, entry.Outcome));
        Assert.Equal(Job().Rows, history.Rows(entry));

        // The callback's exception passes through unchanged. The new entry sits at index 0, so
        // newer entries come first, and it keeps the exception message as its failure.
        await Assert.ThrowsAsync<IOException>(() => history.Submit(Job(1), printer, false, () => throw new IOException("jammed")));
        Assert.Equal((HistoryOutcome.Failed, "jammed"), (history.Entries[0].Outcome, history.Entries[0].Failure));

        var blank = new PrintJob("Blank", [LantaLin.Core.Protocol.Scanline.Blank], PrintSource.Window);
        // A blank job is refused with PrintFailure before anything is recorded, so the count stays
        // at 2.
        await Assert.ThrowsAsync<PrintFailure>(() => history.Submit(blank, printer, false, () => Task.CompletedTask));
        Assert.Equal(2, history.Entries.Count);
    }

    [Fact]
    public void DeleteClearAndReloadDropMissingPictures()
    {
        var history = new PrintHistory(folder);
        var changes = 0;
        history.Changed += () => changes++;
        var first = history.Record(Job(1), HistoryOutcome.Printed)!;
        var second = history.Record(Job(2), HistoryOutcome.Printed)!;
        var third = history.Record(Job(3), HistoryOutcome.Printed)!;

        // Deleting an id that is not in the history is ignored, and the deleted entry's picture
        // file goes with it.
        history.Delete([first.Id, Guid.NewGuid()]);
        Assert.False(File.Exists(history.PathOf(first)));
        // The picture is removed behind the history's back, so the reload below must drop that
        // entry and Rows for it returns null.
        File.Delete(history.PathOf(second));

        var again = new PrintHistory(folder);
        Assert.Equal([third.Id], again.Entries.Select(each => each.Id));
        Assert.Null(again.Rows(second));

        again.Clear();
        Assert.Empty(new PrintHistory(folder).Entries);
        // Three Records plus one Delete make 4. Clear was called on the reloaded instance, whose
        // Changed has no handler here.
        Assert.Equal(4, changes);
    }
}
