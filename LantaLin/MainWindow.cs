using System.Windows;
using System.Windows.Controls;
using LantaLin.Pages;

namespace LantaLin;

/// <summary>The main window: the Account, Printers, History and Settings pages as tabs, redrawn whenever the model changes.</summary>
internal sealed class MainWindow : Window
{
    private readonly IPage[] pages;

    public MainWindow(AppModel model)
    {
        Title = "LantaLin";
        Width = 760;
        Height = 540;
        var account = new AccountPage(model);
        var printers = new PrintersPage(model);
        var history = new HistoryPage(model);
        var settings = new SettingsPage(model);
        pages = [account, printers, history, settings];
        Content = new TabControl
        {
            Items =
            {
                new TabItem { Header = "Account", Content = account },
                new TabItem { Header = "Printers", Content = printers },
                new TabItem { Header = "History", Content = history },
                new TabItem { Header = "Settings", Content = settings },
            },
        };
        Loaded += (_, _) => Refresh();
        // Changed fires on other threads; the pages are drawn on this one.
        model.Changed += () => Dispatcher.InvokeAsync(Refresh);
    }

    private void Refresh()
    {
        foreach (var page in pages)
        {
            page.Refresh();
        }
    }
}
