using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

namespace LantaLin.Core.History;

/// <summary>How a print in the history ended.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<HistoryOutcome>))]
public enum HistoryOutcome { Printed, Simulated, Failed }

/// <summary>A metadata row. The design lives in the PNG of the same Id.</summary>
public sealed record HistoryEntry(
	Guid Id, DateTimeOffset Date, string Title, PrintSource Source,
	string Sender, int Rows, int Bytes, HistoryOutcome Outcome,
	string? Failure, HistoryEntry.PrinterName Printer, int? Times)
{
	/// <summary>The printer a print was sent to.</summary>
	public sealed record PrinterName(string Id, string Name);

	[JsonIgnore] public string FileName => $"{Id}.png";

	/// <summary>How many times the same art was sent; Times is null while
	/// it was sent only once.</summary>
	[JsonIgnore] public int Count => Times ?? 1;

	/// <summary>
	/// Eight rows make a millimetre, so 240 rows give 30 mm.
	/// </summary>
	[JsonIgnore] public double Millimetres => Rows / 8d;
}

/// <summary>The prints this application has submitted, newest first,
/// at most <see cref="Limit"/> of them.</summary>
public sealed class PrintHistory
{
	public const int Limit = 100;

	/// <summary>
	/// Enums are written by name, so renaming a member leaves older indexes unreadable, and they
	/// then load as an empty history.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

	private readonly Lock gate = new();
	private readonly List<HistoryEntry> entries = [];
	/// <summary>
	/// SHA-256 hex of each stored PNG by entry Id. Repeats are found by this, not by title or
	/// sender.
	/// </summary>
	private readonly Dictionary<Guid, string> digests = [];

	public string Folder { get; }
	private string IndexPath => Path.Combine(Folder, "history.json");

	public event Action? Changed;

	/// <summary>Loads the index and drops any entry whose PNG is gone. An
	/// index missing or garbled is an empty history, never an error.</summary>
	public PrintHistory(string folder)
	{
		Folder = folder;
		Directory.CreateDirectory(folder);

		List<HistoryEntry>? loaded = null;
		try { loaded = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(IndexPath), Json); }
		catch (Exception ex) when (ex is IOException or JsonException) { }
		// A missing file raises an IOException and the text "null" deserializes to null. Both give
		// an empty history.
		if (loaded is null) return;

		foreach (var entry in loaded)
			if (File.Exists(PathOf(entry)))
			{
				entries.Add(entry);
				// Digests come from the files on disk, so repeats are still found after a restart.
				digests[entry.Id] = Digest(File.ReadAllBytes(PathOf(entry)));
			}

		// The index is rewritten only when an entry was dropped for a missing PNG.
		if (entries.Count != loaded.Count) Save();
	}

	/// <summary>
	/// Returns a copy, so callers can enumerate while other threads record.
	/// </summary>
	public IReadOnlyList<HistoryEntry> Entries { get { lock (gate) return [.. entries]; } }

	public long TotalBytes { get { lock (gate) return entries.Sum(entry => (long)entry.Bytes); } }

	public string PathOf(HistoryEntry entry) => Path.Combine(Folder, entry.FileName);

	/// <summary>Counts one more copy instead of storing another entry when
	/// a stored print sent byte-for-byte the same art, so a
	/// re-clicked Print... isn't tallied as several.</summary>
	public HistoryEntry? Record(PrintJob job, HistoryOutcome outcome, string? failure = null, HistoryEntry.PrinterName? printer = null, DateTimeOffset? date = null)
	{
		var png = OneBitPng.Encode(job.Rows);
		var digest = Digest(png);
		// Whole seconds only, kept in the original offset.
		var moment = (date ?? DateTimeOffset.Now).ToUnixTimeSeconds();
		var offset = (date ?? DateTimeOffset.Now).Offset;
		var seen = DateTimeOffset.FromUnixTimeSeconds(moment).ToOffset(offset);
		HistoryEntry entry;
		lock (gate)
		{
			var repeated = entries.FindIndex(each => digests.GetValueOrDefault(each.Id) == digest);
			// A repeat keeps its Id, so it keeps using the PNG already on disk.
			var kept = repeated < 0 ? Guid.NewGuid() : entries[repeated].Id;

			// A repeat takes the new date, title and outcome. The second send gets Times 2 and the
			// third gets 3.
			entry = new HistoryEntry(
				kept, seen, job.Title, job.Source,
				job.Sender, job.Rows.Count, png.Length,
				outcome, outcome == HistoryOutcome.Failed ? failure : null,
				printer!, repeated < 0 ? null : entries[repeated].Count + 1);

			if (repeated >= 0)
			{
				// The old row is removed and the new one is inserted at the front, so a repeat
				// becomes the newest.
				entries.RemoveAt(repeated);
			}
			else
			{
				// The PNG is written before anything else changes. If the write fails, nothing is
				// recorded and null is returned.
				try { WriteAtomically(PathOf(entry), png); }
				catch (IOException) { return null; }
				digests[entry.Id] = digest;
			}

			entries.Insert(0, entry);
			// The oldest entries sit at the end and are dropped together with their PNGs.
			while (entries.Count > Limit)
			{
				Remove(entries[^1]);
				entries.RemoveAt(entries.Count - 1);
			}
			Save();
		}
		// Raised after the lock is released, so handlers don't run while it is held.
		Changed?.Invoke();
		return entry;
	}

	/// <summary>Sends a job and records its outcome. The job is validated
	/// first; a failure that marks the job as invalid is rethrown without
	/// being recorded.</summary>
	public async Task<PrintOutcome> Submit(PrintJob job, HistoryEntry.PrinterName? printer, bool simulate, Func<Task> send)
	{
		// Any exception except an invalid-job PrintFailure, including one from Validate, is
		// recorded as Failed with its message and rethrown.
		try
		{
			job.Validate();
			await send();
			// The outcome is still returned if Record fails and returns null.
			Record(job, simulate ? HistoryOutcome.Simulated : HistoryOutcome.Printed, null, printer);
			return simulate ? PrintOutcome.Simulated : PrintOutcome.Printed;
		}
		catch (Exception ex) when (ex is not PrintFailure { IsInvalidJob: true })
		{ Record(job, HistoryOutcome.Failed, ex.Message, printer); throw; }
	}

	/// <summary>The rows of an entry's PNG, or null when the file is gone or
	/// no longer a print this application made.</summary>
	public IReadOnlyList<Scanline>? Rows(HistoryEntry entry)
	{
		try { return OneBitPng.Rows(File.ReadAllBytes(PathOf(entry))); }
		catch (Exception ex) when (ex is IOException or FormatException) { return null; }
	}

	public void Delete(IEnumerable<Guid> ids)
	{
		// Duplicate ids collapse. Unknown ids are ignored.
		var wanted = ids.ToHashSet();
		lock (gate)
		{
			var doomed = entries.Where(entry => wanted.Contains(entry.Id)).ToList();
			// If nothing matches, the index isn't saved and Changed isn't raised.
			if (doomed.Count == 0) return;
			entries.RemoveAll(entry => wanted.Contains(entry.Id));
			doomed.ForEach(Remove);
			Save();
		}
		Changed?.Invoke();
	}

	public void Clear()
	{
		// Saves and raises Changed even when the history was already empty.
		lock (gate) { entries.ForEach(Remove); entries.Clear(); Save(); }
		Changed?.Invoke();
	}

	/// <summary>The entry leaves even when its PNG can't be deleted.</summary>
	private void Remove(HistoryEntry entry) { try { File.Delete(PathOf(entry)); } catch (IOException) { } digests.Remove(entry.Id); }

	/// <summary>
	/// An index that fails to save is skipped silently, so disk and memory can differ until the
	/// next save.
	/// </summary>
	private void Save() { try { WriteAtomically(IndexPath, JsonSerializer.SerializeToUtf8Bytes(entries, Json)); } catch (IOException) { } }

	private static void WriteAtomically(string path, byte[] bytes)
	{
		// Writing to a temp file and then moving it over the target leaves the old file or the new
		// one, never a partial write.
		var temp = path + ".tmp";
		File.WriteAllBytes(temp, bytes);
		File.Move(temp, path, overwrite: true);
	}

	private static string Digest(byte[] png) => Convert.ToHexStringLower(SHA256.HashData(png));
}
