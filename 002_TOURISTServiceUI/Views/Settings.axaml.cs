/*
 * Shows the backup settings window, loads the "Backup" section of the INI store into a
 * SettingsModel when the window opens, and writes each control edit straight back to that section.
 * Every handler acts only when the sender is the expected control type and the DataContext is a
 * SettingsModel, and it saves after each single write, so nothing waits for the window to close.
 * If AppServices.Ini is null, reads yield null or the fallback and writes are skipped. The
 * password is passed through AppHelpers.Crypt before storing and through AppHelpers.UnCrypt when
 * loading.
 */
using System;
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg;
using Serilog;
using System.Linq;
using Avalonia.Interactivity;
using TOURISTServiceUI.Services;
using TOURISTServiceUI.ViewModels;

namespace TOURISTServiceUI.Views;

public partial class Settings : Window
{
    public Settings()
    {
        InitializeComponent();
        // The DataContext is set here, before Opened can fire, so Window_Opened always finds a
        // SettingsModel; the folder picker is tied to this window.
        DataContext = new SettingsModel(new FolderPickerService(this));

        // Stored values are loaded on Opened rather than in the constructor.
        Opened += Window_Opened;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void AdditionalBackups_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && DataContext is SettingsModel vm)                            
        {
            // IsChecked is nullable, so an indeterminate or null state is stored as false.
            AppServices.Ini?.Write("Backup", "AdditionalBackups", cb.IsChecked ?? false);
            AppServices.Ini?.Save();
        }
    }

    private void USE_UNC_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "USE_UNC", cb.IsChecked ?? false);
            AppServices.Ini?.Save();
        }
    }

    private void BackupPath2_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "Laufwerk2", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void BackupPath3_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "Laufwerk3", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void UNC_Username_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "UNC_Username", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void UNC_ShareName_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "UNC_ShareName", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void UNC_Server_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "UNC_Server", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void NrOfBackups_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            // The "25" fallback applies only when Text is null; an empty box is written as an
            // empty string.
            AppServices.Ini?.Write("Backup", "ANZAHL", tb.Text ?? "25");
            AppServices.Ini?.Save();
        }
    }

    private void UNC_Domain_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            AppServices.Ini?.Write("Backup", "UNC_Domain", tb.Text ?? "");
            AppServices.Ini?.Save();
        }
    }

    private void UNC_Password_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && DataContext is SettingsModel vm)
        {
            // Empty text clears the stored password directly instead of passing an empty string to
            // AppHelpers.Crypt.
            if (string.IsNullOrEmpty(tb.Text))
            {
                AppServices.Ini?.Write("Backup", "UNC_Password", "");
                AppServices.Ini?.Save();
                return;
            }

            AppServices.Ini?.Write("Backup", "UNC_Password", AppHelpers.Crypt(tb.Text));
            AppServices.Ini?.Save(); 
        }
    }

    private void BackupTime_Changed(object sender, TimePickerSelectedValueChangedEventArgs e)
    {
        if (sender is TimePicker tp && DataContext is SettingsModel vm)
        {
            // A cleared picker has no SelectedTime, so nothing is written and the previous stored
            // time stays.
            if (tp.SelectedTime is { } ts)
            {
                // The escaped colon gives a fixed two-digit form, for example 9 hours 5 minutes
                // becomes "09:05", matching what the migration below produces.
                AppServices.Ini?.Write(
                    "Backup",
                    "BackupTime",
                    ts.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                
                AppServices.Ini?.Save();
            }
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Copies the stored backup settings into the view model each time the window opens, migrating
    /// the legacy time key first.
    /// </summary>
    private void Window_Opened(object? sender, EventArgs e)
    {
        if (DataContext is SettingsModel vm)
        {
            vm.BackupPath2 = AppServices.Ini?.Read("Backup", "Laufwerk2", "");
            vm.BackupPath3 = AppServices.Ini?.Read("Backup", "Laufwerk3", "");
            vm.UseAdditionalBackups = AppServices.Ini?.Read<bool>("Backup", "AdditionalBackups", false) ?? false;
            
            vm.UseUnc = AppServices.Ini?.Read<bool>("Backup", "USE_UNC", false) ?? false;
            vm.UncServer = AppServices.Ini?.Read("Backup", "UNC_Server", "");
            vm.UncDomain = AppServices.Ini?.Read("Backup", "UNC_Domain", "");
            vm.UncShareName = AppServices.Ini?.Read("Backup", "UNC_ShareName", "");
            vm.UncUsername = AppServices.Ini?.Read("Backup", "UNC_Username", "");
            
            var oldBackupTime = AppServices.Ini?.Read("Backup", "UHRZEIT", "");
            // Only a non-empty value without a colon is migrated; a legacy value that already
            // contains a colon is neither converted nor removed.
            if (!string.IsNullOrEmpty(oldBackupTime) && !oldBackupTime.Contains(':'))
            {
                // Convert old format (e.g. "2300") to new format (e.g. "23:00") and write:
                var converted = oldBackupTime[..2] + ":" + oldBackupTime[2..];
                AppServices.Ini?.Write("Backup", "BackupTime", converted);
                AppServices.Ini?.DeleteKey("Backup", "UHRZEIT");
                AppServices.Ini?.Save();
            }

            // This read has to follow the migration so a freshly converted time is picked up; with
            // no stored time the default is "23:00".
            vm.BackupTime = AppServices.Ini?.Read("Backup", "BackupTime", "23:00");
            vm.ANZAHL = AppServices.Ini?.Read<int>("Backup", "ANZAHL", 25);
            
            var password = AppServices.Ini?.Read("Backup", "UNC_Password", "") ?? "";
            // With no stored password, vm.UncPassword is not assigned and keeps whatever value the
            // model already had.
            if (!string.IsNullOrEmpty(password))
            {
                vm.UncPassword = AppHelpers.UnCrypt(password);
            }
        }
    }
}
