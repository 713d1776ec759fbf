/*
 * Lists the model's printers and, for the one selected, shows its name, status, intensity, place
 * in the order and a paper feed button. Refresh rebuilds the rows from model.Printers, restores
 * the selection by id and then hands over to ShowDetails. The handlers write changes back through
 * model.Printers, and most then call model.CheckNow. While code is filling in the controls, the
 * refreshing flag makes the handlers ignore the events it raises. A Bluetooth search holds a
 * CancellationTokenSource in adding, which keeps Add disabled until the search ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LantaLin.Bluetooth;
using LantaLin.Core.Ports;
using LantaLin.Core.Protocol;

namespace LantaLin.Pages;

/// <summary>Printers: what every LantaLin counts as one of: set up nearby, kept, named, tuned.</summary>
public partial class PrintersPage : UserControl, IPage
{
    private readonly AppModel model;
    private CancellationTokenSource? adding;

    // The list is redrawn on every tick of the model, which would swallow a click in
    // mid-air and reset what someone is typing; so every change made in code is told
    // apart from one made by hand, or from another control.
    private bool refreshing;

    internal PrintersPage(AppModel model)
    {
        this.model = model;
        InitializeComponent();
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not a Row.
    /// </summary>
    private string? SelectedId => (List.SelectedItem as Row)?.Id;

    /// <summary>A row of the list: what a printer is called, and what it is doing.</summary>
    public sealed record Row(string Id, string Title, string Line);

    public void Refresh()
    {
        refreshing = true;
        var selected = SelectedId;
        var printers = model.Printers.Printers;
        var defaultId = model.Printers.Kept.Default?.Id;
        List.ItemsSource = printers.Select(printer => new Row(
            printer.Id,
            printer.Name + (printer.Id == defaultId ? " (default)" : ""),
            Describe.Printer(printer))).ToList();
        // The rows are new objects on every call, so the old selection is found again by id; if
        // that printer is gone, the first row is picked, and with no rows the selection is null.
        List.SelectedItem = (List.ItemsSource as List<Row>)?.FirstOrDefault(row => row.Id == selected)
                            ?? (List.ItemsSource as List<Row>)?.FirstOrDefault();
        BluetoothNote.Visibility = model.Printers.BluetoothAvailable ? Visibility.Collapsed : Visibility.Visible;
        Empty.Visibility = printers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Add is enabled only when no search is running, the kept list is not full and Bluetooth
        // is available.
        AddButton.IsEnabled = adding == null && !model.Printers.Kept.IsFull && model.Printers.BluetoothAvailable;
        AddVirtualButton.Visibility = model.Printers.Kept.VirtualPrinter == null ? Visibility.Visible : Visibility.Collapsed;
        AddVirtualButton.IsEnabled = !model.Printers.Kept.IsFull;
        refreshing = false;
        // Called after the flag is cleared because ShowDetails sets and clears it itself.
        ShowDetails();
    }

    private void ShowDetails()
    {
        var id = SelectedId;
        var kept = id == null ? null : model.Printers.Kept.Printer(id);
        var view = model.Printers.Printers.FirstOrDefault(printer => printer.Id == id);
        // The details panel shows only for a printer that is kept, not merely seen.
        Details.Visibility = kept == null ? Visibility.Collapsed : Visibility.Visible;
        if (kept == null || view == null)
        {
            return;
        }

        refreshing = true;
        // A name being typed is left alone while the box has keyboard focus, so model ticks don't
        // overwrite it.
        if (!NameBox.IsKeyboardFocused)
        {
            NameBox.Text = kept.Name;
        }
        Status.Text = Describe.Printer(view) + (view.ReadAt == null ? "." : ". Last heard from " + Describe.When(view.ReadAt.Value) + ".");

        IntensityPanel.Visibility = kept.IsVirtual ? Visibility.Collapsed : Visibility.Visible;
        // Setting Value raises ValueChanged; the refreshing flag stops that from being written
        // back as a change.
        Intensity.Value = kept.Intensity;
        IntensityLabel.Text = $"Intensity: {kept.Intensity}";

        // This is the position in the kept order, and position 0 is the default; with three
        // printers and the second selected, index is 1, so Default, Up and Down are all enabled.
        var index = model.Printers.Kept.Printers.ToList().FindIndex(printer => printer.Id == id);
        DefaultButton.IsEnabled = index > 0;
        UpButton.IsEnabled = index > 0;
        DownButton.IsEnabled = index < model.Printers.Kept.Printers.Count - 1;
        FeedButton.Visibility = kept.IsVirtual ? Visibility.Collapsed : Visibility.Visible;
        // Feeding is offered only while the printer is connected and not printing.
        FeedButton.IsEnabled = view.Link == PrinterLink.Connected && !view.Printing;
        DefaultNote.Text = index == 0
            ? "Prints that name no printer come out here."
            : "Senders reach this one by its name; prints that name none go to the first printer.";
        refreshing = false;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Refresh already calls ShowDetails, so selection changes made by its own code are skipped
        // here.
        if (refreshing)
        {
            return;
        }
        // A name error belongs to the printer it was shown for, so it is cleared when another
        // printer is picked.
        NameProblem.Visibility = Visibility.Collapsed;
        ShowDetails();
    }

    private void Rename_Click(object? sender, RoutedEventArgs e) => Rename();

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Rename();
        }
    }

    private void Rename()
    {
        var id = SelectedId;
        if (id == null)
        {
            return;
        }
        // Problem gives null for an acceptable name, or a message to show; the rename happens only
        // on null.
        var problem = model.Printers.Problem(id, NameBox.Text);
        NameProblem.Text = problem ?? "";
        NameProblem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        if (problem == null)
        {
            model.Printers.Rename(id, NameBox.Text);
            model.CheckNow();
        }
    }

    private void Intensity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is cut down to an int and applied only to a selected printer, never
        // during a refresh.
        if (!refreshing && SelectedId is { } id)
        {
            model.Printers.SetIntensity(id, (int)e.NewValue);
        }
    }

    private void Default_Click(object? sender, RoutedEventArgs e) => Rearrange(id => model.Printers.MakeDefault(id));

    /// <summary>
    /// Up moves the printer one place earlier: a printer at index 2 is moved to index 1.
    /// </summary>
    private void Up_Click(object? sender, RoutedEventArgs e) => Rearrange(id => model.Printers.Move(id, Index(id) - 1));

    private void Down_Click(object? sender, RoutedEventArgs e) => Rearrange(id => model.Printers.Move(id, Index(id) + 1));

    private int Index(string id) => model.Printers.Kept.Printers.ToList().FindIndex(printer => printer.Id == id);

    /// <summary>
    /// Each reordering acts on the selected printer and then asks the model to check again.
    /// </summary>
    private void Rearrange(Action<string> change)
    {
        if (SelectedId is { } id)
        {
            change(id);
            model.CheckNow();
        }
    }

    private async void Feed_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedId is { } id)
        {
            await model.Printers.FeedAsync(id);
        }
    }

    private void Forget_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedId is not { } id || model.Printers.Kept.Printer(id) is not { } kept)
        {
            return;
        }
        // Forgetting happens only after OK; Cancel or closing the box leaves the printer kept.
        if (MessageBox.Show(Window.GetWindow(this), $"Forget {kept.Name}? Prints sent to it by name won't come out here any more.",
                "Forget Printer", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        model.Printers.Forget(id);
        model.CheckNow();
    }

    private async void Add_Click(object? sender, RoutedEventArgs e)
    {
        // The search cancels itself after 60 seconds, or earlier if Cancel is clicked.
        adding = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        AddButton.IsEnabled = false;
        CancelAddButton.Visibility = Visibility.Visible;
        AddNote.Text = "Looking for a printer nearby…";
        try
        {
            var added = await model.Printers.AddPrinterAsync(adding.Token);
            // A null result is reported as nothing found.
            AddNote.Text = added == null
                ? "No printer found. Is it on, and not connected to a Mac or another PC? Its button turns it on."
                : $"Added {added.Name}. It fed a little paper, so you can tell which one it is.";
            if (added != null)
            {
                model.CheckNow();
            }
        }
        finally
        {
            // Let go and cleared before Refresh so Add comes back on; this runs even if the search throws.
            adding?.Dispose();
            adding = null;
            CancelAddButton.Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    /// <summary>
    /// Does nothing when no search is running, since adding is then null.
    /// </summary>
    private void CancelAdd_Click(object? sender, RoutedEventArgs e) => adding?.Cancel();

    private void AddVirtual_Click(object? sender, RoutedEventArgs e)
    {
        if (model.Printers.AddVirtual() is not { } added)
        {
            return;
        }
        // The address uses the name lower-cased: a printer named Desk is reached at @you/desk.
        AddNote.Text = $"Added {added.Name}: prints sent to @you/{added.Name.ToLowerInvariant()} come down from the top of the screen.";
        model.CheckNow();
        // Refresh hides the virtual printer button now that a virtual printer exists.
        Refresh();
    }
}
