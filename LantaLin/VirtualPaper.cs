namespace LantaLin;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using InteropWindow = System.Windows.Interop.WindowInteropHelper;
using Line = System.Windows.Shapes.Line;
using LantaLin.Core.Printing;
using LantaLin.Core.Protocol;

/// <summary>A transparent window full of receipts that have come out of the printer: they hang
/// here after printing, newest on top, each with a cut line between. Clicking one opens a menu:
/// save it as a picture in the Documents folder, copy it, print it again on a printer you
/// know, or throw it away. Nothing is asked when a receipt comes out: it's there to be looked
/// at, and to be thrown away.</summary>
internal sealed class VirtualPaper : Window
{
    private const double RowsASecond = 30;                          // How fast a receipt feeds out, bounded below and by <see cref="LongestFeed"/>.
    private const int Side = 30;                                     // Border either side of the printed column, in dots.
    private const int Lead = 16;                                     // Blank of receipt above the newest print.
    private const int CutGap = 12;                                   // Blank above and below each cut line in the window.
    /// <summary>
    /// GWL_EXSTYLE, the index of a window's extended style.
    /// </summary>
    private const int ExtendedStyle = -20;
    /// <summary>
    /// WS_EX_NOACTIVATE: clicking the window doesn't make it the active one.
    /// </summary>
    private const int NoActivate = 0x08000000;
    /// <summary>
    /// WS_EX_TOOLWINDOW: this keeps it off the taskbar and out of Alt-Tab.
    /// </summary>
    private const int ToolWindow = 0x00000080;
    /// <summary>
    /// At 30 rows a second this is reached at 120 rows. A 600-row job still feeds in 4 seconds
    /// rather than 20.
    /// </summary>
    private static readonly TimeSpan LongestFeed = TimeSpan.FromSeconds(4);

    private readonly AppModel model;
    private readonly Canvas root = new() { Background = Brushes.Transparent };                                                          // Transparent rather than empty, so it takes input.
    private readonly Border paper;                                  // The column, which scrolls inside: the window only crops what's above its hole and below its bottom.
    private readonly StackPanel strip = new();
    private readonly TranslateTransform shift = new();
    private readonly List<Hanging> hanging = [];
    private double pull;                                            // How far up the column has been dragged back. It can never run past the top.
    private bool feeding;                                           // While a feed's animation drives the transform, a drag mustn't move it.

    public VirtualPaper(AppModel model)
    {
        this.model = model;

        this.WindowStyle = WindowStyle.None;
        this.AllowsTransparency = true;
        this.Background = Brushes.Transparent;      // Only the paper itself is drawn.
        this.Topmost = true;                        // The whole point is that it's still there when you look up.
        this.ShowInTaskbar = false;                 // A notification area icon, not a window cluttering the bar.
        this.ShowActivated = false;                 // It comes forward without taking the keyboard from what you were doing.
        this.ResizeMode = ResizeMode.NoResize;      // It's a printer, not a window you shape.
        this.UseLayoutRounding = this.SnapsToDevicePixels = true; // The piece is drawn a pixel at a time; laid down fractionally, they'd blur into one another.
        this.Title = "LantaLin paper";

        // The column: in the paper's colour, with a drop shadow like a sheet having just been
        // pulled out of a printer.
        this.paper = new Border
        {
            Background = new SolidColorBrush(PrintPictures.Paper),
            Child = this.strip,
            RenderTransform = this.shift,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.35, Direction = 270 },
            IsManipulationEnabled = true,
        };
        // A notch down reports a Delta of -120, which pulls the column up by 48.
        this.paper.MouseWheel += (_, wheel) => this.Pull(-wheel.Delta / 120.0 * 48);    // The wheel's notch, as a click's worth of pixels.
        this.paper.ManipulationStarting += (_, starting) => starting.ManipulationContainer = this.root;   // Dragging back a distance away from the column is still a drag, not a touch lifted off it.
        this.paper.ManipulationDelta += (_, delta) =>
        {
            this.Pull(-delta.DeltaManipulation.Translation.Y);
            delta.Handled = true;
        };
        this.paper.ManipulationCompleted += (_, done) =>
        {
            if (Math.Abs(done.TotalManipulation.Translation.Y) < 8)     // A touch is a drag that went nowhere.
            {
                this.OpenMenuAt(done.ManipulationOrigin);
            }
        };
        this.root.Children.Add(this.paper);
        this.Content = this.root;

        this.SourceInitialized += (_, _) => this.KeepOutOfTheWay();   // No handle exists before the source does.
    }

    /// <summary>Send a printed job up into view: show the window if it's hidden, lay the piece
    /// at the top of the column (with a cut line over the one below it once there's a history),
    /// and ease the column down by the piece's height so it's printing just as it's seen to.</summary>
    public void PrintOut(PrintJob job)
    {
        // The window is placed only when it comes back from hidden. While it stays up, later
        // prints keep the position it has.
        if (!this.IsVisible)
        {
            this.Show();
            this.Place();
        }

        var scale = this.Scale();       // Re-read because the window may be shown on another screen by now.
        var piece = this.Piece(job, scale);
        // The cut line goes in first so it ends up between the new piece and the one that was on
        // top.
        if (this.hanging.Count > 0)
        {
            this.strip.Children.Insert(0, CutLine(scale));
        }

        this.strip.Children.Insert(0, piece);
        this.strip.Children.Insert(0, new Border { Height = Dip(Lead, scale) });
        // With a history, the strip runs [lead, new, cut, old lead, old, ...]. Three elements went
        // in ahead of the old lead, so it always lands at index 3. The first print leaves only two
        // children, and nothing is removed.
        if (this.strip.Children.Count > 3)
        {
            this.strip.Children.RemoveAt(3);           // Only the newest print keeps a lead above it.
        }

        // Kept newest first, in the same order as the pieces in the strip.
        this.hanging.Insert(0, new Hanging(job, DateTimeOffset.Now, piece));

        // Feed out from behind the edge, the lead and the cut line included, so it unrolls
        // rather than appearing.
        this.Feed(Dip(Lead + job.Rows.Count + (this.hanging.Count > 1 ? 25 : 0), scale), job.Rows.Count);
    }

    /// <summary>Feed the strip down out of the window, unrolling at the printer's own rate rather
    /// than animating at whatever the animation system thinks ought to be happening.</summary>
    private void Feed(double height, int rows)
    {
        this.pull = 0;              // A fresh print starts from the top again.
        this.feeding = true;        // ...while this feed is out, so a drag doesn't fight the animation.
        // 3 rows would take 0.1 s, so it's held to 0.3 s to still read as a feed. 90 rows take 3
        // s.
        var duration = TimeSpan.FromSeconds(Math.Clamp(rows / RowsASecond, 0.3, LongestFeed.TotalSeconds));
        var animation = new System.Windows.Media.Animation.DoubleAnimation(-height, 0, duration) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        animation.Completed += (_, _) =>
        {
            this.feeding = false;
            // Once the animation lets go, the transform shows the pull again. Pull refuses to move
            // while feeding, so this is the top.
            this.shift.Y = -this.pull;
        };

        // The base value is set before the animation starts, so Stop drops back to the rest
        // position.
        this.shift.Y = 0;
        this.shift.BeginAnimation(TranslateTransform.YProperty, animation);   // Fill behaviour Stop hands the position back to Y when it's done, so a later shift by hand isn't snapped back to the end of this one.
    }

    /// <summary>Drag the column back by a touch's or a wheel's amount. Nothing moves while a
    /// print is feeding out: that's the feed's grip.</summary>
    private void Pull(double by)
    {
        if (this.feeding)
        {
            return;
        }

        // This is the same 48 as a wheel notch. When the column is shorter than the window, ground
        // is 0 and nothing moves.
        var ground = Math.Max(0, this.paper.ActualHeight - this.ActualHeight + 48);   // Only as far as what's printed reaches past the window, plus a click's worth of air.
        this.pull = Math.Clamp(this.pull + by, 0, ground);
        this.shift.Y = -this.pull;
    }

    /// <summary>Set the window along the top of the work area at the paper's width, centred,
    /// and as tall as the work area.</summary>
    private void Place()
    {
        var work = SystemParameters.WorkArea;
        var scale = this.Scale();
        // 444 dots is the 384-dot print plus Side (30) either side. The 40 is 20 either side,
        // matching the column's left of 20 below.
        this.Width = Dip(444, scale) + 40;    // Room either side of the column, so a print's shadow isn't clipped and the column doesn't crowd the edges.
        this.Height = work.Height;
        this.Left = work.Left + (work.Width - this.Width) / 2;   // Centred...
        this.Top = work.Top;                                      // ...along the top.
        Canvas.SetLeft(this.paper, 20);
        Canvas.SetTop(this.paper, 0);
        this.paper.Width = Dip(444, scale);
        // The bottom padding matches Lead, so the oldest print has the same blank below it as the
        // newest has above.
        this.paper.Padding = new Thickness(Dip(Side, scale), 0, Dip(Side, scale), Dip(Lead, scale));
    }

    /// <summary>How many device pixels a dot of the receipt is drawn at: 2 wherever the screen's
    /// scale is double or better, 1 otherwise.</summary>
    private int Pixels() => VisualTreeHelper.GetDpi(this).DpiScaleX >= 2 ? 2 : 1;

    /// <summary>The same, as a factor on the screen's DIPs (by which the window, and the sizes it
    /// is given below, are laid out).</summary>
    private double Scale() => this.Pixels() / VisualTreeHelper.GetDpi(this).DpiScaleX;

    private static double Dip(int dots, double scale) => dots * scale;

    /// <summary>One print as the window draws it: a bitmap the width of the receipt. It carries
    /// the print in its tag, and a click on it opens the menu.</summary>
    private FrameworkElement Piece(PrintJob job, double scale)
    {
        var piece = new Image
        {
            Source = PrintPictures.From(job.Rows, this.Pixels(), Colors.Transparent),
            Width = Dip(Scanline.Dots, scale), Height = Dip(job.Rows.Count, scale),   // Dots up or down, never re-interpolated: the source is already at this window's own density (see Pixels).
            Stretch = Stretch.Fill,
            Cursor = Cursors.Hand,
            Tag = job,
        };

        // With nearest-neighbour scaling, each dot's edges stay hard instead of being smoothed
        // into grey.
        RenderOptions.SetBitmapScalingMode(piece, BitmapScalingMode.NearestNeighbor);
        piece.MouseLeftButtonUp += (_, click) =>
        {
            if (click.StylusDevice != null)            // A touch or pen opens the menu from the manipulation instead.
            {
                return;
            }

            this.OpenMenu(piece);
            click.Handled = true;
        };
        return piece;
    }

    /// <summary>The window's cut line: a half-transparent dark grey dashed line, with blank above
    /// and below it.</summary>
    private static FrameworkElement CutLine(double scale) => new Line
    {
        X1 = 0, X2 = Dip(Scanline.Dots, scale),
        Stroke = new SolidColorBrush(Color.FromArgb(128, 36, 36, 38)),
        StrokeThickness = Math.Max(1, scale),                 // A hairline on a 2x screen rather than a blur of one drawn at low density.
        StrokeDashArray = [4, 4],
        Margin = new Thickness(0, Dip(CutGap, scale), 0, Dip(CutGap, scale)),
        SnapsToDevicePixels = true,
    };

    /// <summary>Open the menu of the print under a touch, if there is one there.</summary>
    private void OpenMenuAt(Point point)
    {
        // The point is in the root's coordinates, as the manipulation container is the root.
        // Walking up from whatever was hit finds the Image holding it. A touch on the lead, a cut
        // line or the border finds none, and no menu opens.
        for (var element = this.root.InputHitTest(point) as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is Image image)
            {
                this.OpenMenu(image);       // The receipt does, not whatever narrow thing you happen to be pointing at in it.
                return;
            }
        }
    }

    private void OpenMenu(Image image)
    {
        // The print is matched by reference to its element. If the print has been thrown away
        // since, nothing is found and no menu opens.
        var print = this.hanging.FirstOrDefault(each => each.Piece == image);
        if (print == null)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = image };
        menu.Items.Add(Item("Save", () => this.Save(print)));
        menu.Items.Add(Item("Copy", () => Copy(print)));

        var printers = this.model.Printers.Kept.Bluetooth;
        if (printers.Count > 0)
        {
            var on = new MenuItem { Header = "Print on" };
            foreach (var printer in printers)
            {
                // The task isn't awaited here. PrintOn catches its own failures and shows them in
                // a message box.
                on.Items.Add(Item(printer.Name, () => this.PrintOn(print, printer.Id)));
            }

            menu.Items.Add(on);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Throw Away", () => this.ThrowAway(print)));
        if (this.hanging.Count > 1)
        {
            menu.Items.Add(Item("Throw All Away", this.ThrowAllAway));
        }

        menu.IsOpen = true;
    }

    private static MenuItem Item(string header, Action act)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>Into a folder in Documents as a picture, under a free name, and shown in Explorer
    /// afterwards. Nothing is asked.</summary>
    private void Save(Hanging print)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LantaLin");
            Directory.CreateDirectory(folder);

            var path = PrintPictures.FreePath(folder, PrintPictures.Name(print.CameOut, print.Job.Sender, print.Job.Title));
            // This uses 3 pixels per dot on an opaque paper colour, so the file looks like a
            // receipt outside the transparent window.
            File.WriteAllBytes(path, PrintPictures.Png(PrintPictures.From(print.Job.Rows, 3, PrintPictures.Paper)));
            // The path is quoted so a name with spaces still selects the right file.
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Line($"Couldn't save a print: {e.Message}");
        }
    }

    /// <summary>Onto the clipboard as a picture, at twice the printer's size.</summary>
    private static void Copy(Hanging print) => Clipboard.SetImage(PrintPictures.From(print.Job.Rows, 2, PrintPictures.Paper));

    /// <summary>The same job again, sent to another printer.</summary>
    private async Task PrintOn(Hanging print, string printerId)
    {
        try
        {
            // The copy carries the new printer and source. The job kept in the strip stays as it
            // was.
            await this.model.PrintAsync(print.Job with { Printer = printerId, Source = PrintSource.Window });
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "Print on", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Off the window, and with it the cut line below it (or, for the bottom piece, the
    /// one above it).</summary>
    private void ThrowAway(Hanging print)
    {
        // The index is read before removal, so it still says where the piece sits.
        var at = this.strip.Children.IndexOf(print.Piece);
        this.hanging.Remove(print);

        // Without this, the last piece would leave a lone lead on an empty window.
        if (this.hanging.Count == 0)
        {
            this.ThrowAllAway();
            return;
        }

        // In [lead, p3, cut, p2, cut, p1], throwing p2 (3) takes it and the cut at 4. Throwing p1
        // (5) has nothing below it, so the cut at 4 goes. Throwing p3 (1) takes the cut at 2 and
        // leaves the lead over p2.
        var with = at + 1 < this.strip.Children.Count && this.strip.Children[at + 1] is Line ? at + 1 : at - 1;
        // The higher index is removed first, so the lower one still points at the same element.
        this.strip.Children.RemoveAt(Math.Max(at, with));
        this.strip.Children.RemoveAt(Math.Min(at, with));
        this.Pull(0);               // The column is shorter now, so the pull may be past its end.
    }

    /// <summary>All of them, and the window goes away with them: a virtual printer with nothing
    /// in its tray is just a window taking up room.</summary>
    private void ThrowAllAway()
    {
        this.hanging.Clear();
        this.strip.Children.Clear();
        this.pull = 0;
        // Clearing any running feed means the base value set next is what's shown.
        this.shift.BeginAnimation(TranslateTransform.YProperty, null);
        this.shift.Y = 0;

        this.Hide();
    }

    /// <summary>No taskbar item, no Alt-Tab entry, and no taking the focus.</summary>
    private void KeepOutOfTheWay()
    {
        var handle = new InteropWindow(this).Handle;
        // The current extended style is ORed with the new flags, so the styles WPF already set are
        // kept.
        var style = (long)GetWindowLongPtr(handle, ExtendedStyle);
        SetWindowLongPtr(handle, ExtendedStyle, (IntPtr)(style | NoActivate | ToolWindow));
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    /// <summary>One piece the strip is holding: the job, when it came out, and its bitmap on the
    /// window.</summary>
    private sealed record Hanging(PrintJob Job, DateTimeOffset CameOut, FrameworkElement Piece);
}
