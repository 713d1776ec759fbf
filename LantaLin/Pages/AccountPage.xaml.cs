/*
 * Shows the account state held in the shared model and hands every button on to it. Refresh reads
 * the pairing and the person from the model and shows one of three panels, then fills in only the
 * fields of the states present. The click handlers only call model methods, and this page never
 * calls Refresh itself, so changes appear only when something else calls it.
 */
namespace LantaLin.Pages;

using System;
using System.Windows;
using Microsoft.Win32;

public partial class AccountPage : System.Windows.Controls.UserControl, IPage
{
    private readonly AppModel model;

    internal AccountPage(AppModel model)
    {
        this.model = model;
        this.InitializeComponent();
    }

    public void Refresh()
    {
        var pairing = this.model.Pairing;
        var person = this.model.Person;

        // An active pairing wins: with both a pairing and a person set, only the pairing panel is
        // visible.
        this.SignedOut.Visibility = person == null && pairing == null ? Visibility.Visible : Visibility.Collapsed;
        this.Pairing.Visibility = pairing == null ? Visibility.Collapsed : Visibility.Visible;
        this.SignedIn.Visibility = person != null && pairing == null ? Visibility.Visible : Visibility.Collapsed;

        this.Problem.Text = this.model.SignInProblem ?? "";
        this.Problem.Visibility = string.IsNullOrEmpty(this.model.SignInProblem) ? Visibility.Collapsed : Visibility.Visible;

        // With no pairing these fields keep their old text, which is harmless only because the
        // panel is collapsed.
        if (pairing != null)
        {
            this.Code.Text = pairing.UserCode;      // Shown exactly as the hub gave it.
            // The expiry is turned to local time and shown as hours and minutes, such as 14:05,
            // without the date.
            this.CodeNote.Text = $"The page is {pairing.Url.Host}{pairing.Url.AbsolutePath}, and the code lasts until {pairing.ExpiresAt.ToLocalTime():HH:mm}. This window carries on by itself once it's approved.";
        }

        // The signed-in fields are filled whenever there is a person, even while the pairing panel
        // hides them.
        if (person != null)
        {
            this.Who.Text = string.IsNullOrEmpty(person.Handle) ? $"Signed in as {person.Name}" : $"Signed in as {person.Name} (@{person.Handle})";
            this.Where.Text = $"On {this.model.HubAddress.Host}, as {Environment.MachineName}.";     // The hub's host, not the full URL: this is account plumbing, not a page people type out.
            this.Checked.Text = this.model.HubStatus;

            this.Nudges.Text = this.model.Listening ? "Prints arrive within seconds." : "Not hearing the hub's nudges right now: prints arrive at the next check-in, within a minute.";   // Listening is whether the nudge connection is up.

            // The count picks the wording: 0 gives empty text, 1 the singular, and 3 gives "3
            // prints are waiting…".
            this.Waiting.Text = this.model.Waiting.Count switch
            {
                0 => "",
                1 => "1 print is waiting for your approval: Open Inbox to see it.",
                var count => $"{count} prints are waiting for your approval: Open Inbox to see them.",
            };
            this.Waiting.Visibility = this.model.Waiting.Count > 0 ? Visibility.Visible : Visibility.Collapsed;     // Only while there's one: it's a reminder, not a label that is always there.

            this.Elsewhere.ItemsSource = this.model.OtherPrinters;      // Every printer on the account that isn't this machine.
            var shown = this.model.OtherPrinters.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.ElsewhereTitle.Visibility = shown;
            this.ElsewhereNote.Visibility = shown;
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second sign-in from starting mid-await, and the finally
        // block turns it back on even when SignInAsync throws.
        this.SignInButton.IsEnabled = false;

        try
        {
            await this.model.SignInAsync();
        }
        finally
        {
            this.SignInButton.IsEnabled = true;
        }
    }

    private void OpenPage_Click(object sender, RoutedEventArgs e) => this.model.OpenPairingPage();

    private void Cancel_Click(object sender, RoutedEventArgs e) => this.model.CancelSignIn();

    private void CheckNow_Click(object sender, RoutedEventArgs e) => this.model.CheckNow();

    private void Inbox_Click(object sender, RoutedEventArgs e) => this.model.OpenInbox();

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Cancel or closing the box leaves the account signed in; the owner window keeps the box
        // in front of this page's window.
        if (MessageBox.Show(Window.GetWindow(this), "Sign out? Prints sent to you won't come out here until you sign in again.", "Sign Out", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            await this.model.SignOutAsync();
        }
    }
}
