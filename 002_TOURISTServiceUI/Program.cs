/*
 * Starts the desktop UI. It sets up a Serilog file log, makes German (de-DE) the default culture
 * for new threads, then hands control to Avalonia's classic desktop lifetime.
 */
using Avalonia;
using System;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using TOURISTServiceShared;
using Serilog;
using TOURISTServiceUI.Services;

namespace TOURISTServiceUI;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The log file's directory is created before the logger, so the file sink can open its
        // file.
        ApplicationPaths.EnsureParentDirectory(AppServices.LogFilename);
        // Files roll over each month, or when one reaches 1 GiB (1073741824 bytes). A null
        // retention limit keeps every older file.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(AppServices.LogFilename,
                outputTemplate: "({Timestamp:yyyy-MM-ddTHH:mm:ss.fff}) [{Level:u4}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824L,
                rollingInterval: Serilog.RollingInterval.Month,
                retainedFileCountLimit: null)
            .CreateLogger();

        // The defaults are set before Avalonia starts, so threads whose culture isn't set
        // explicitly format numbers and dates the German way.
        var culture = new CultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, also used by visual previewers.
    private static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
