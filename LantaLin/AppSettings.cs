using System.IO;
using System.Text.Json;
using LantaLin.Core.Hub;
using LantaLin.Core.Protocol;

namespace LantaLin.Core;

/// <summary>Where LantaLin keeps its files: a LantaLin folder in the local application data folder.</summary>
public static class Storage
{
    public static string Folder { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaLin")).FullName;

    public static string HistoryFolder => Path.Combine(Folder, "History");
}

/// <summary>What LantaLin keeps between runs, as JSON in <see cref="Storage.Folder"/>.</summary>
public sealed class AppSettings
{
    /// <summary>The hub on this PC (the stand-in in stubs/Hub) until another is chosen with --hub or by a sign-in.</summary>
    public const string DefaultHub = "http://127.0.0.1:5080/";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly Lock Gate = new();

    private static string FilePath => Path.Combine(Storage.Folder, "settings.json");

    public string Hub { get; set; } = DefaultHub;

    public KeptPrinters Printers { get; set; } = new();

    public bool NotifyPrinted { get; set; } = true;

    public HubPerson? Person { get; set; }

    /// <summary>This installation's own id, made once and kept.</summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Whether starting at sign-in has been switched on once already.</summary>
    public bool AskedAtSignIn { get; set; }

    /// <summary>The settings saved, or new ones (saved at once, so the install id is kept) when there are none or they can't be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) is { } loaded)
            {
                return loaded;
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
        }

        var made = new AppSettings();
        made.Save();
        return made;
    }

    public void Save()
    {
        using (Gate.EnterScope())
        {
            try
            {
                // Written aside and moved over, so a crash leaves the old file or the new one.
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Json));
                File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            }
            catch (IOException e)
            {
                AppLog.Line($"Couldn't save the settings: {e.Message}");
            }
        }
    }
}
