using System.Windows;
using Velopack;

namespace LantaLin;

/// <summary>The start: the options, the model, the main window and the virtual printer's paper.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's hooks run first: installing, updating and uninstalling start the program too.
        VelopackApp.Build().Run();

        var options = Options.From(args);
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        using var model = new AppModel(options);
        var window = new MainWindow(model);
        var paper = new VirtualPaper(model);
        // The hub's prints arrive on other threads; the paper is the UI thread's.
        model.ShowOnScreen = job => application.Dispatcher.InvokeAsync(() => paper.PrintOut(job)).Task;
        model.Start();
        if (options.Background)
        {
            window.WindowState = WindowState.Minimized;
        }

        application.Run(window);
    }
}

/// <summary>What the command line asks for: <c>--hub ADDRESS</c> for this run, and <c>--background</c> to start minimized.</summary>
internal sealed record Options(string? Hub, bool Background)
{
    public static Options From(IReadOnlyList<string> args)
    {
        string? hub = null;
        var background = false;
        for (var at = 0; at < args.Count; at++)
        {
            if (args[at] == "--hub" && at + 1 < args.Count)
            {
                hub = args[++at];
            }
            else if (args[at] == "--background")
            {
                background = true;
            }
        }

        return new Options(hub, background);
    }
}
