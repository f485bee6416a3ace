/*
 * Starts the desktop app by loading the XAML markup and then, only under a classic desktop
 * lifetime, loading the INI settings into the shared AppServices.Ini before building the main
 * window with a new MainViewModel as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;
using TOURISTServiceUI.ViewModels;
using TOURISTServiceUI.Views;
using Avalonia.Media;

namespace TOURISTServiceUI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var ini = new IniFile(AppServices.IniFileName);
            // Any failure while loading is swallowed, so the app still starts and the IniFile
            // object is published anyway.
            try { ini.Load(); } catch { }
            // This is assigned before MainWindow and MainViewModel are constructed.
            AppServices.Ini = ini;
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
