using System.IO;
using Microsoft.Toolkit.Uwp.Notifications;
using LantaLin.Core.Hub;
using LantaLin.Core.Printing;

namespace LantaLin;

/// <summary>
/// The two kinds of toast the app shows: one with buttons asking about a print that arrived while this PC was here
/// (hub mode), and one saying a hub print went through. Telling them apart by group is what lets the new one replace the
/// old one, so answering a print takes its toast away and sending several replaces rather than piles up.
/// </summary>
internal sealed class HubNotifications
{
    /// <summary>
    /// These group names are what KeepWaiting, Forget and Show use to find one kind of toast and
    /// not the other.
    /// </summary>
    private const string Waiting = "waiting";
    private const string Printed = "printed";

    /// <summary>Called with a decision when one of its buttons is pressed.</summary>
    public Action<string, HubDecision>? OnDecide { get; set; }
    /// <summary>Called when the toast itself, not a button, is pressed.</summary>
    public Action? OnOpenInbox { get; set; }

    /// <summary>Where the preview pictures are written, once per toast; Windows shows them from a file, not from memory.</summary>
    private static string Folder => Path.Combine(Path.GetTempPath(), "LantaLin");

    /// <summary>Listens for the buttons being pressed. Call once, before anything is shown.</summary>
    public HubNotifications() => ToastNotificationManagerCompat.OnActivated += activated =>
    {
        var args = ToastArguments.Parse(activated.Argument);
        // A press on the toast body carries the print but no decision, so it falls through to the
        // inbox branch. Button uses the lowercase decision name, which is why parsing ignores
        // case.
        if (args.TryGetValue("print", out var id) && id is not null
            && args.TryGetValue("decision", out var word) && Enum.TryParse<HubDecision>(word, ignoreCase: true, out var decision))
            OnDecide?.Invoke(id, decision);
        else if (args.TryGetValue("action", out var action) && action == "inbox")
            OnOpenInbox?.Invoke();
    };

    /// <summary>A print waiting on this PC.</summary>
    public void AnnounceWaiting(HubPrint print, byte[]? picture)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "inbox")
                .AddArgument("print", print.Id)
                .AddText($"{print.From.Name} wants to print")
                .AddText(print.Title ?? (print.Reason is null ? "Waiting for your approval." : $"Waiting: {print.Reason}."));
            // With a title, the waiting reason moves to a second line. Without one, the reason
            // takes the title's place.
            if (print.Title is not null)
                content.AddText(print.Reason is null ? "Waiting for your approval." : $"Waiting: {print.Reason}.");

            if (Picture(print.Id, picture) is { } file) content.AddInlineImage(new Uri(file));

            content.AddButton(Button("Print", print.Id, HubDecision.Print));
            content.AddButton(Button("Deny", print.Id, HubDecision.Deny));
            // Guests are offered only Print and Deny. There is no lasting rule to keep for them.
            if (!print.From.IsGuest)
            {
                content.AddButton(Button($"Always Print from {First(print.From.Name)}", print.Id, HubDecision.Always));
                content.AddButton(Button($"Block {First(print.From.Name)}", print.Id, HubDecision.Block));
            }
            // The same tag and group replace an earlier toast for this print rather than adding a
            // second one.
            content.Show(toast => { toast.Tag = Tag(print.Id); toast.Group = Waiting; });
        }
        catch (Exception e) { AppLog.Line($"Couldn't show a notification: {e.Message}"); }
    }

    /// <summary>A print of yours, somewhere else, that printed here.</summary>
    public void AnnouncePrinted(HubPrint print)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(print.Title is null ? "Printed a print" : $"Printed “{print.Title}”")
                .AddText(print.Sender)
                .AddAudio(new ToastAudio { Silent = true })
                .Show(toast => { toast.Tag = Tag(print.Id); toast.Group = Printed; });
        }
        catch (Exception e) { AppLog.Line($"Couldn't show a notification: {e.Message}"); }
    }

    /// <summary>The hub's waiting list is the whole truth, so a toast for a print the other end has already decided goes.</summary>
    public void KeepWaiting(IEnumerable<string> ids)
    {
        try
        {
            // The comparison is by truncated tag, because that is what the toasts were stored
            // under.
            var tags = ids.Select(Tag).ToHashSet();
            foreach (var toast in ToastNotificationManagerCompat.History.GetHistory())
                if (toast.Group == Waiting && !tags.Contains(toast.Tag))
                    ToastNotificationManagerCompat.History.Remove(toast.Tag, Waiting);
        }
        catch (Exception e) { AppLog.Line($"Couldn't tidy the notifications: {e.Message}"); }
    }

    /// <summary>Takes one print's toast away, when it was handled somewhere else.</summary>
    public void Forget(string id)
    {
        try { ToastNotificationManagerCompat.History.Remove(Tag(id), Waiting); }
        catch (Exception e) { AppLog.Line($"Couldn't take a notification away: {e.Message}"); }
    }

    /// <summary>Everything of ours, when signing out.</summary>
    public void Clear()
    {
        // This removes the printed toasts too, not only the waiting ones.
        try { ToastNotificationManagerCompat.History.Clear(); }
        catch (Exception e) { AppLog.Line($"Couldn't clear the notifications: {e.Message}"); }
    }

    private static ToastButton Button(string label, string id, HubDecision decision) =>
        new ToastButton().SetContent(label).AddArgument("print", id).AddArgument("decision", decision.ToString().ToLowerInvariant());

    /// <summary>A tag has to fit in a fixed length of 64 characters.</summary>
    private static string Tag(string id) => id.Length <= 64 ? id : id[..64];

    /// <summary>The person's first name, for a button label that has room for one but not for their account name twice over.</summary>
    private static string First(string name) =>
        name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>The preview, in the colour it will be: the same picture dithered for a 1-bit head, scaled up so it is not blurred.</summary>
    private static string? Picture(string id, byte[]? png)
    {
        if (png is null) return null;
        try
        {
            // At most 384 rows are drawn. A longer print is cut short in the preview only.
            var rows = OneBitPng.Rows(png).Take(384).ToList();
            Directory.CreateDirectory(Folder);
            // The file is named by print id, so a repeat for the same print overwrites it.
            var file = Path.Combine(Folder, $"waiting-{id}.png");
            File.WriteAllBytes(file, PrintPictures.Png(PrintPictures.From(rows, 2, PrintPictures.Paper)));
            return file;
        }
        catch (Exception x) when (x is FormatException or IOException)
        {
            AppLog.Line($"Couldn't make a waiting print's picture: {x.Message}");
            return null;
        }
    }
}
