/*
 * Code-behind for the main window that wires the settings stored in the INI file to the UI
 * controls and to one shared database object. When the window opens, it reads the server address,
 * port and backup drive, fills the matching controls and starts a background connection check. The
 * change handlers then write the edited values back to that database object and to the INI file.
 * The buttons show notifications and then run the commands bound to them. Closing goes through a
 * confirmation dialog, and a flag lets the second close pass through.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TOURISTServiceUI.DataBase;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;
using TOURISTServiceUI.ViewModels;
using TOURISTServiceShared;

namespace TOURISTServiceUI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after the user confirms, so the Close call made from Window_Closing is not
    /// cancelled again; it is reset on that pass.
    /// </summary>
    private bool _isClosingConfirmed;
    private readonly WindowNotificationManager? _notifier;
    /// <summary>
    /// A single instance shared by every handler, so address and port edits apply to later
    /// connection checks.
    /// </summary>
    private readonly TouristDatabase _thisDb;

    public MainWindow()
    {
        InitializeComponent();
        // Loading is deferred to Opened, where the handler expects DataContext to already be a
        // MainViewModel.
        Opened += Window_Opened; // Ereignis-Handler hinzufügen
        _notifier = new WindowNotificationManager(this) // Notification-Manager initialisieren
        {
            Position = NotificationPosition.TopRight,
            MaxItems = 3
        };
        _thisDb = new TouristDatabase();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void Window_Opened(object? sender, EventArgs e)
    {
        Log.Information("TOURISTServiceUI wurde gestartet");
        if (DataContext is MainViewModel viewModel)
        {
            // INI-Datei laden
            var ipAddress = AppServices.Ini?.Read("EES", "IpAdresse", "127.0.0.1") ?? "127.0.0.1";
            _thisDb.ServerAddress = ipAddress;
            var ipAddressBox = this.FindControl<TextBox>("IpAddress");
            if (ipAddressBox is not null) {
                ipAddressBox.Text = ipAddress;
            }

            // Port aus der INI-Datei lesen und setzen
            var port = AppServices.Ini?.Read("EES", "PORT", "3306") ?? "3306";
            // Maps stored selector codes to ports: "1" becomes "3306", "2" becomes "3308", and any
            // other string such as "3307" is used unchanged.
            var serverPort = port switch {
                "1" => "3306",
                "2" => "3308",
                _ => port
            };
            _thisDb.ServerPort = viewModel.ServerPort = serverPort;

            var portSelector = this.FindControl<ComboBox>("PortSelector");
            if (portSelector is not null) {
                // The selector has two entries, so any port other than "3308", including custom
                // ones, selects index 0.
                portSelector.SelectedIndex = viewModel.ServerPort == "3308" ? 1 : 0;
            }

            var preferredDrive = BackupFolderPermissions.GetDefaultBackupRoot();
            var selectedDrive = AppServices.Ini?.Read("Backup", "Laufwerk", preferredDrive);
            // A missing or blank INI entry falls back to the default backup root.
            if (string.IsNullOrWhiteSpace(selectedDrive)) {
                selectedDrive = preferredDrive;
            }

            // Preselects the stored drive in the list; the list is copied with ToList so FindIndex
            // can be used.
            SelectPreferredDrive(this.FindControl<ComboBox>("Drives"), viewModel.DrivesList?.ToList(), selectedDrive);
        }

        // Verbindung und DB-Prüfung parallel starten
        _ = Task.Run(() =>
        {
            // The check runs on the thread pool; its result is posted back because the view model
            // properties are bound to the UI.
            var result = _thisDb.CheckConnection();
            Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is MainViewModel vm)
                    vm.ActionPossible = vm.ConnectionPossible = result;
            });
        });

        // Runs right after the task is queued, without waiting for the check to finish.
        _thisDb.CloseConnection();
    }

    private static void SelectPreferredDrive(ComboBox? drives, List<DriveInformation>? availableDrives, string? preferredDrive)
    {
        // With any input missing, the current selection is left as it is.
        if (drives is null || availableDrives is null || string.IsNullOrWhiteSpace(preferredDrive))
        {
            return;
        }

        // Matching ignores case, so a stored "c:\" selects a drive named "C:\"; if nothing
        // matches, the selection is unchanged.
        var index = availableDrives.FindIndex(d => string.Equals(d.Name, preferredDrive, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            drives.SelectedIndex = index;
        }
    }

    // Öffnen des Einstellungs-Fensters
    private void Click_OpenSettings(object? sender, RoutedEventArgs e)
    {
        var dlg = new Settings();
        // ShowDialog is not awaited, so this handler returns while the dialog stays modal.
        dlg.ShowDialog(this);
    }

    private void Click_CheckConnection(object? sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread; only ConnectionPossible is updated here, not
        // ActionPossible as in Window_Opened.
        var connected = _thisDb.CheckConnection();
        _notifier?.Show(connected
            ? new Notification("Verbindung", "Verbindung erfolgreich", NotificationType.Success)
            : new Notification("Verbindung", "Verbindung Konnte nicht hergestellt werden", NotificationType.Error));
        if (DataContext is MainViewModel viewModel)
            viewModel.ConnectionPossible = connected;
    }
    // Prüfung
    private void Click_CheckHealth(object? sender, RoutedEventArgs e)
    {
        // Only shows the notification; no check is started from this handler.
        _notifier?.Show(new Notification("Integritätsprüfung", "Integritätsprüfung wurde gestartet", NotificationType.Information));
    }

    // Sichern
    private void Click_BackUp(object? sender, RoutedEventArgs e)
    {
        // The notification appears before the command is run, and it is shown regardless of
        // whether the command does anything.
        _notifier?.Show(new Notification("Datensicherung", "Datensicherung wurde gestartet", NotificationType.Information));
        // Das eigentliche Backup über das gebundene Kommando
        if (sender is Button { Command: not null } button)
        {
            // The command runs with a null parameter, so it has to take its input from the view
            // model.
            button.Command.Execute(null);
        }
    }

    // Wiederherstellen
    private void Click_Restore(object? sender, RoutedEventArgs e)
    {
        // Anzeige einer Meldung
        if (DataContext is MainViewModel viewModel)
        {
            // Warns when no backup is selected and otherwise shows its file path; the bound
            // command below runs in both cases.
            _notifier?.Show(viewModel.SelectedBackup is null
            ? new Notification("Wiederherstellung", "Es wurde kein Backup ausgewaehlt", NotificationType.Warning)
            : new Notification("Wiederherstellung", viewModel.SelectedBackup.FilePath, NotificationType.Information));
        }
        // Das eigentliche Restore über das gebundene Kommando
        if (sender is Button { Command: not null } button)
        {
            button.Command.Execute(null);
        }
    }

    // Log-Ordner
    private void Click_OpenLogfolder(object? sender, RoutedEventArgs e)
    {
        // The folder is derived from the log file path, so an empty or rootless path produces the
        // error branch.
        var logfolder = Path.GetDirectoryName(AppServices.LogFilename);
        if (!String.IsNullOrWhiteSpace(logfolder) && Directory.Exists(logfolder))
        {
            // UseShellExecute with a directory as FileName lets the operating system open it in
            // its file manager.
            Process process = new ()
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = logfolder
                }
            };
            process.Start();
            _notifier?.Show(new Notification("Logs", "Ordner wird geöffnet", NotificationType.Success));
        }
        else
        {
            _notifier?.Show(new Notification("Logs", "Der Ordner existiert nicht", NotificationType.Error));
        }
    }

    // Ereignisbehandlung für das TextChanged-Ereignis
    private void IpAddress_Changed(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox && DataContext is MainViewModel)
        {
            // Empty text is ignored, so clearing the box keeps the last stored address.
            if (string.IsNullOrEmpty(textBox.Text)) { return; } // Sicherstellen, dass der Text nicht null oder leer ist
            
            // IP in die Datenbank eintragen
            _thisDb.ServerAddress = textBox.Text;
            // The file is written and saved on every text change, so each keystroke is persisted.
            AppServices.Ini?.Write("EES", "IpAdresse", _thisDb.ServerAddress ?? "");
            AppServices.Ini?.Save();
        }
    }
    /// <summary>
    /// Behandelt den Wechsel des Datenbank-Ports anhand des ausgewählten Werts.
    /// </summary>
    /// <param name="sender">Ereignisquelle (die Port-ComboBox), deren Text den Portwert enthält.</param>
    /// <param name="e">Ereignisargumente (werden nicht ausgewertet).</param>
    /// <remarks>
    /// Der Port wird zuerst in der Datenbank-Abstraktionsschicht und anschließend in der INI-Datei gespeichert.
    /// </remarks>
    private void Port_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox portSelector && DataContext is MainViewModel)
        {
            // Sicherstellen, dass ein Eintrag ausgewählt ist
            if (portSelector.SelectedItem is null) { return; }
            // The value comes from the displayed text of the selection, not from its index, so it
            // is the port string itself.
            var port = portSelector.Text ?? string.Empty;

            // Verbindung in die Datenbank eintragen
            _thisDb.ServerPort = port;
            // Port in INI-Datei speichern
            AppServices.Ini?.Write ("EES", "Port", _thisDb.ServerPort ?? "");
            AppServices.Ini?.Save();
        }
    }
    /// <summary>
    /// Behandelt die Auswahl eines Laufwerks in der ComboBox und synchronisiert die Änderung.
    /// </summary>
    /// <param name="sender">Ereignisquelle (die ComboBox)</param>
    /// <param name="e">Ereignisargumente</param>
    /// <remarks>
    /// Diese Methode wird aufgerufen, wenn der Benutzer ein Laufwerk aus der ComboBox auswählt.
    /// Sie aktualisiert:
    /// - Die Speicherplatznutzung im ViewModel
    /// - Die Datensicherungsliste
    /// - Die Konfigurationsdatei (INI) mit dem letzten ausgewählten Laufwerk
    /// Nur gültige, nicht null Datenträger-Objekte werden verarbeitet.
    /// </remarks>
    private void ComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            if (comboBox.SelectedItem is DriveInformation drive)
            {
                if (DataContext is MainViewModel viewModel) {
                    // Rounds the usage up to two decimals, for example 42.341 becomes 4234.1, then
                    // 4235 after Ceiling, then 42.35.
                    viewModel.DriveUsage = Math.Ceiling(drive.DiskUsagePercent * 100) / 100;
                    viewModel.UpdateItems(drive.Name);
                    // The drive is persisted only while the Drives control still has a selection.
                    if (this.FindControl<ComboBox>("Drives")?.SelectedItem is null) {
                        return;
                    }
                    AppServices.Ini?.Write ("Backup", "Laufwerk", drive.Name);
                    AppServices.Ini?.Save();
                }
            }
        }
    }

    /// <summary>
    /// async void event handler, so e.Cancel must be set before the first await, because the event
    /// returns to its caller at that point.
    /// </summary>
    private async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // Second pass, raised by the Close call below after confirmation; the close is allowed
            // and the flag is cleared.
            if (_isClosingConfirmed)
            {
                _isClosingConfirmed = false;
                return;
            }
            // Schließen zunächst verhindern
            e.Cancel = true;
            ConfirmationDialog dialog = new ConfirmationDialog();
            await dialog.ShowDialog(this);
            if (dialog.Result)
            {
                _isClosingConfirmed = true;
                // Close raises Closing again, and the flag set just before lets that pass through.
                Close();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged here because an async void handler cannot pass them back to
            // its caller.
            Log.Error(ex, "Fehler beim Schließen der Anwendung");
        }
    }
}
