using Velopack;

namespace LantaLin;

/// <summary>The program's own updates, through Velopack: checked at the start and on asking, applied on a restart.</summary>
internal sealed class Updates
{
    private UpdateManager? manager;

    /// <summary>Raised, on any thread, when <see cref="Status"/> or <see cref="Ready"/> change.</summary>
    public event Action? Changed;

    /// <summary>What the last check said, or empty.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Whether Velopack installed the program, and so can update it.</summary>
    public bool CanUpdate => manager?.IsInstalled == true;

    /// <summary>The update downloaded and waiting for a restart, or null.</summary>
    public VelopackAsset? Ready { get; private set; }

    public void Start()
    {
        try
        {
            manager = new UpdateManager(new UpdateOptions());
        }
        catch (Exception e)
        {
            AppLog.Line($"Updates are off: {e.Message}");
            return;
        }

        Ready = manager.UpdatePendingRestart;
        _ = CheckAsync();
    }

    public async Task CheckAsync()
    {
        if (manager is not { IsInstalled: true } updates)
        {
            return;
        }

        Say("Checking for updates…");
        try
        {
            if (await updates.CheckForUpdatesAsync() is not { } update)
            {
                Say("LantaLin is up to date.");
                return;
            }

            await updates.DownloadUpdatesAsync(update);
            Ready = update.TargetFullRelease;
            Say($"LantaLin {Ready.Version} is ready: restart to update.");
        }
        catch (Exception e)
        {
            AppLog.Line($"Checking for updates: {e.Message}");
            Say($"Couldn't check for updates: {e.Message}");
        }
    }

    public void RestartToUpdate()
    {
        if (manager is { } updates && Ready is { } update)
        {
            updates.ApplyUpdatesAndRestart(update);
        }
    }

    private void Say(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
