/*
 * Lists the kept prints, shows the selected one in a detail panel, and offers to print it again,
 * save it, copy it, delete it or clear them all. Refresh rebinds the rows only when the entry list
 * has changed, and restores the selection by id. It updates the summary, printer choices and
 * details on every call. Decoded pictures are cached per entry, and the cache is shared by the
 * rows, the preview and the clipboard copy. Each action works through the model and does not
 * rebuild the list itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LantaLin.Core.History;
using LantaLin.Core.Protocol;

namespace LantaLin.Pages;

/// <summary>
/// Everything <c>History</c> on disk, with the useful things to do with a print: print it again on a
/// printer, save that picture, copy it, delete it.
/// </summary>
public partial class HistoryPage : UserControl, IPage
{
    private readonly AppModel model;

    // Decoded pictures by id, with the count they were decoded at, so a refresh does not decode the
    // whole folder again.
    private readonly Dictionary<Guid, (int Count, BitmapSource? Image)> pictures = [];

    /// <summary>
    /// The entry list last bound to the list, compared on each refresh to decide whether rows need
    /// rebuilding.
    /// </summary>
    private IReadOnlyList<HistoryEntry> shown = [];

    internal HistoryPage(AppModel model) {
        this.model = model;
        InitializeComponent();
    }

    private HistoryEntry? Selected => (List.SelectedItem as Row)?.Entry;

    public void Refresh() {
        IReadOnlyList<HistoryEntry> entries = model.History.Entries;
        // The rows are rebuilt only when the entries differ in content or order, so an unchanged
        // list keeps its row objects.
        if (!entries.SequenceEqual(shown)) {
            shown = entries;
            // The selected id is read before rebinding, because setting ItemsSource replaces the
            // rows.
            Guid? selected = Selected?.Id;
            List<Row> rows = entries
                .Select(entry => new Row(entry, Picture(entry), entry.Title, entry.Sender ?? "From this PC", Line(entry)))
                .ToList();
            List.ItemsSource = rows;
            // If the old selection is gone, the first row is selected; with no rows this is null
            // and the details hide.
            List.SelectedItem = rows.FirstOrDefault(row => row.Entry.Id == selected) ?? rows.FirstOrDefault();
        }

        Empty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.IsEnabled = entries.Count > 0;
        // Bytes are shown as whole kilobytes, so 3072 bytes reads "3 KB".
        Summary.Text = entries.Count == 0 ? "" : $"{entries.Count} prints, {model.History.TotalBytes / 1024d:0} KB.";

        List<KeptPrinter> printers = model.Printers.Kept.Printers.ToList();
        // The printer list is rebuilt on each refresh, so the choice is carried over by id and
        // falls back to the first printer.
        string? chosen = (PrinterChoice.SelectedItem as KeptPrinter)?.Id;
        PrinterChoice.ItemsSource = printers;
        PrinterChoice.SelectedItem = printers.FirstOrDefault(printer => printer.Id == chosen) ?? printers.FirstOrDefault();

        ShowDetails();
    }

    private static string Line(HistoryEntry entry) {
        // Any outcome other than Printed or Simulated reads as "failed".
        string outcome = entry.Outcome switch {
            HistoryOutcome.Printed => "printed",
            HistoryOutcome.Simulated => "on screen",
            _ => "failed",
        };
        // A count of 3 and a printer named X give "..., printed on X, 3 times"; a count of 1 adds
        // nothing.
        string times = entry.Count > 1 ? $", {entry.Count} times" : "";
        string on = entry.Printer is { } printer ? " on " + printer.Name : "";
        return $"{Describe.When(entry.Date)}, {Describe.Length(entry.Millimetres)}, {outcome}{on}{times}";
    }

    private BitmapSource? Picture(HistoryEntry entry) {
        // A cached picture is reused only while the entry's count is unchanged; a new count
        // decodes the file again.
        if (pictures.TryGetValue(entry.Id, out var kept) && kept.Count == entry.Count) return kept.Image;

        BitmapSource? image = null;
        try {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The file's bytes are read up front and OnLoad decodes them during EndInit, so no
            // file stays open. Freeze makes the bitmap immutable.
            bitmap.StreamSource = new MemoryStream(File.ReadAllBytes(model.History.PathOf(entry)));
            bitmap.EndInit();
            bitmap.Freeze();
            image = bitmap;
        } catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException) {
        }

        // A failed decode is cached as null too, so it is not retried until the count changes.
        pictures[entry.Id] = (entry.Count, image);
        return image;
    }

    private void ShowDetails() {
        HistoryEntry? entry = Selected;
        Details.Visibility = entry == null ? Visibility.Collapsed : Visibility.Visible;
        if (entry == null) return;

        DetailTitle.Text = entry.Title;
        DetailLine.Text = (entry.Sender ?? "From this PC") + ". " + Line(entry) + ".";
        DetailProblem.Text = entry.Failure ?? "";
        DetailProblem.Visibility = entry.Failure == null ? Visibility.Collapsed : Visibility.Visible;
        Preview.Source = Picture(entry);
        // Printing again needs at least one kept printer.
        AgainButton.IsEnabled = PrinterChoice.Items.Count > 0;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDetails();

    private async void Again_Click(object sender, RoutedEventArgs e) {
        // Both an entry and a printer must be selected.
        if (Selected is not { } entry || PrinterChoice.SelectedItem is not KeptPrinter printer) return;

        // The button stays disabled while the reprint runs, and finally re-enables it whether the
        // reprint succeeds or throws.
        AgainButton.IsEnabled = false;
        try {
            await model.ReprintAsync(entry, printer.Id);
        } catch (Exception problem) {
            MessageBox.Show(Window.GetWindow(this), problem.Message, "Print Again", MessageBoxButton.OK, MessageBoxImage.Warning);
        } finally {
            AgainButton.IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) {
        HistoryEntry? entry = Selected;
        if (entry == null) return;

        var dialog = new SaveFileDialog {
            FileName = $"{entry.Date.ToLocalTime():yyyy-MM-dd HH.mm} {Safe(entry.Sender ?? entry.Title)}.png",
            Filter = "PNG picture|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) {
            File.Copy(model.History.PathOf(entry), dialog.FileName, true);
        }
    }

    /// <summary>
    /// Each character that is not allowed in a file name becomes '-', so "a:b" becomes "a-b".
    /// </summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

    private void Copy_Click(object sender, RoutedEventArgs e) {
        // Nothing is copied when the picture could not be decoded.
        if (Selected is { } entry && Picture(entry) is { } image) {
            Clipboard.SetImage(image);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e) {
        if (Selected is { } entry) {
            model.History.Delete([entry.Id]);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e) {
        // History is cleared only when OK is chosen.
        if (MessageBox.Show(Window.GetWindow(this), "Clear History? Every print kept here goes, pictures and all.", "Clear History",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) {
            model.History.Clear();
        }
    }

    public sealed record Row(HistoryEntry Entry, BitmapSource? Thumbnail, string Title, string From, string Line);
}
