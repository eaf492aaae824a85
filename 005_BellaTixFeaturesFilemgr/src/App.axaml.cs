using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BellaTix.Features.Filemgr;

namespace BellaTix;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The main window: the file manager page over its view model, which takes its pickers,
    /// launcher and dialogs' owner from this window.
    /// </summary>
    public static Window CreateMainWindow()
    {
        var viewModel = new FilemgrViewModel();
        var window = new Window
        {
            Title = "BellaTix",
            Width = 1000,
            Height = 840,
            Content = new FilemgrView { DataContext = viewModel }
        };
        viewModel.TopLevel = window;
        return window;
    }
}
