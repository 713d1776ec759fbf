/*
 * Shows and edits the few settings kept outside the printer: starting at sign-in (read from and
 * written to the registry through StartAtSignIn), notifying when something is printed, the state
 * of updates, and where files are stored. Refresh copies the current state into the controls under
 * the refreshing flag, so the Checked events it raises are not written back.
 */
using System.Windows;
using System.Windows.Controls;
using LantaLin.Core;

namespace LantaLin.Pages;

/// <summary>Settings: the handful of things LantaLin keeps outside the printer.</summary>
public partial class SettingsPage : UserControl, IPage
{
    private readonly AppModel model;
    private bool refreshing;

    internal SettingsPage(AppModel model)
    {
        this.model = model;
        InitializeComponent();
    }

    public void Refresh()
    {
        refreshing = true;
        AtSignIn.IsChecked = StartAtSignIn.IsOn;
        NotifyPrinted.IsChecked = model.NotifyPrinted;
        Version.Text = "LantaLin " + AppModel.Version + " for Windows";
        UpdateStatus.Text = model.Updates.Status;
        // The status line is hidden when there is no status text.
        UpdateStatus.Visibility = string.IsNullOrEmpty(model.Updates.Status) ? Visibility.Collapsed : Visibility.Visible;
        CheckButton.Visibility = model.Updates.CanUpdate ? Visibility.Visible : Visibility.Collapsed;
        // Restart is offered only once an update is ready.
        RestartButton.Visibility = model.Updates.Ready == null ? Visibility.Collapsed : Visibility.Visible;
        Where.Text = "Settings, History and the log are in " + Storage.Folder + ".";
        refreshing = false;
    }

    private void AtSignIn_Changed(object sender, RoutedEventArgs e)
    {
        if (!refreshing)
        {
            // IsChecked can be null; only true counts as on.
            StartAtSignIn.IsOn = AtSignIn.IsChecked == true;
        }
    }

    private void NotifyPrinted_Changed(object sender, RoutedEventArgs e)
    {
        if (!refreshing)
        {
            model.NotifyPrinted = NotifyPrinted.IsChecked == true;
        }
    }

    private async void Check_Click(object? sender, RoutedEventArgs e) => await model.Updates.CheckAsync();

    private void Restart_Click(object? sender, RoutedEventArgs e) => model.Updates.RestartToUpdate();

    /// <summary>
    /// UseShellExecute makes the shell open the folder path instead of trying to run it as a
    /// program.
    /// </summary>
    private void Folder_Click(object? sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Storage.Folder) { UseShellExecute = true });
}
