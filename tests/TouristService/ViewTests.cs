/*
 * Drives MainWindow and the Settings dialog in a headless UI session. Each test seeds the INI with
 * TouristEnv.Ini, checks that the controls show the seeded values, then edits controls and reads
 * the INI back through TouristEnv.Saved. Dispatcher.UIThread.RunJobs runs after changes so that
 * queued UI work finishes before anything is read or asserted. Click answers the confirmation
 * dialog that closing the main window opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TOURISTServiceUI;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.ViewModels;
using TOURISTServiceUI.Views;

namespace Tests.TouristService;

// The code-behind of MainWindow and Settings in the headless session: what they read from and write to the INI.
[Collection("TouristService")]
public class ViewTests
{
    /// <summary>
    /// Single throws unless exactly one button in the window's visual tree has this content, so a
    /// missing or duplicated label fails the test. RunJobs then lets the work queued by the click
    /// handlers finish before the caller checks state.
    /// </summary>
    static void Click(Window window, string content)
    {
        window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public void MainWindow_shows_the_ini_and_writes_ip_port_and_drive()
    {
        // PORT is read and written in different forms. The stored "2" shows as SelectedIndex 1,
        // but choosing an entry writes its port number: index 0 saves "3306" and index 1 saves
        // "3308".
        TouristEnv.Ini(("EES/IpAdresse", "10.1.2.3"), ("EES/PORT", "2"), ("Backup/Laufwerk", "/"));
        Headless.Run(() =>
        {
            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            var ip = window.FindControl<TextBox>("IpAddress")!;
            var port = window.FindControl<ComboBox>("PortSelector")!;
            var drives = window.FindControl<ComboBox>("Drives")!;
            Assert.Equal("10.1.2.3", ip.Text);
            Assert.Equal(1, port.SelectedIndex);
            Assert.Equal("/", (drives.SelectedItem as DriveInformation)?.Name);

            ip.Text = "127.0.0.1";
            port.SelectedIndex = 0;
            // Takes the last drive whose name is not "/", so the selection really changes from the
            // seeded drive. Last throws if "/" is the only drive listed.
            var other = vm.DrivesList.Last(d => d.Name != "/");
            // The root drive must have its type and format filled in and consistent sizes, with
            // total above zero and total ≥ free ≥ available.
            Assert.Contains(vm.DrivesList, d => d.Name == "/" && d.DriveType != "" && d.DriveFormat != "" && d.TotalSize >= d.TotalFreeSpace && d.TotalFreeSpace >= d.AvailableFreeSpace && d.TotalSize > 0);
            drives.SelectedItem = other;
            Dispatcher.UIThread.RunJobs();

            var saved = TouristEnv.Saved();
            Assert.Equal("127.0.0.1", saved.Read("EES", "IpAdresse"));
            Assert.Equal("3306", saved.Read("EES", "PORT"));
            Assert.Equal(other.Name, saved.Read("Backup", "Laufwerk"));
            // DriveUsage is the usage percent rounded up to two decimals. For example, 41.231
            // gives ceil(4123.1) / 100 = 41.24.
            Assert.Equal(Math.Ceiling(other.DiskUsagePercent * 100) / 100, vm.DriveUsage);
            // No RunJobs is needed here, because the INI already holds "3308" right after the
            // index changes.
            port.SelectedIndex = 1;
            Assert.Equal("3308", TouristEnv.Saved().Read("EES", "PORT"));
        });
    }

    [Fact]
    public void Closing_asks_first_Nein_keeps_the_window_Ja_closes_it()
    {
        TouristEnv.Ini(("EES/PORT", "2")); // the window's own connection check then finds no server
        Headless.Run(() =>
        {
            var window = new MainWindow { DataContext = new MainViewModel() };
            window.Show();
            // Close does not close the window directly: it opens a ConfirmationDialog owned by the
            // window, and RunJobs lets it open before it is looked up.
            window.Close();
            Dispatcher.UIThread.RunJobs();
            // "Nein" cancels the close. The second Close must open a fresh dialog, and Single
            // requires it to be the only owned one.
            Click(window.OwnedWindows.OfType<ConfirmationDialog>().Single(), "Nein");
            Assert.True(window.IsVisible);

            window.Close();
            Dispatcher.UIThread.RunJobs();
            Click(window.OwnedWindows.OfType<ConfirmationDialog>().Single(), "Ja");
            Assert.False(window.IsVisible);
        });
    }

    [Fact]
    public void Settings_loads_the_ini_converts_UHRZEIT_and_writes_each_field()
    {
        // The password is stored in encrypted form, as the dialog reads it. UHRZEIT holds the
        // "2300" format, which opening the dialog converts.
        TouristEnv.Ini(("Backup/UHRZEIT", "2300"), ("Backup/UNC_Password", AppHelpers.Crypt("geheim")), ("Backup/USE_UNC", true),
            ("Backup/Laufwerk2", "/mnt/zwei"), ("Backup/Laufwerk3", "/mnt/drei"), ("Backup/UNC_Server", "nas"), ("Backup/ANZAHL", 7));
        Headless.Run(() =>
        {
            var dialog = new Settings();
            dialog.Show();
            var vm = (SettingsModel)dialog.DataContext!;
            Assert.Equal((new TimeSpan(23, 0, 0), "geheim", "/mnt/zwei", "nas", true, 7), (dialog.FindControl<TimePicker>("BackupTime")!.SelectedTime, vm.UncPassword, vm.BackupPath2, vm.UncServer, vm.UseUnc, vm.ANZAHL));
            // On load the dialog moves "2300" from UHRZEIT to BackupTime as "23:00" and leaves
            // UHRZEIT reading back empty.
            Assert.Equal(("23:00", ""), (TouristEnv.Saved().Read("Backup", "BackupTime"), TouristEnv.Saved().Read("Backup", "UHRZEIT")));

            dialog.FindControl<TextBox>("UncServer")!.Text = "127.0.0.1";
            dialog.FindControl<TextBox>("UncShareName")!.Text = "backup";
            dialog.FindControl<TextBox>("UncPassword")!.Text = "neu";
            dialog.FindControl<TextBox>("Anzahl")!.Text = "12";
            dialog.FindControl<CheckBox>("AdditionalBackups")!.IsChecked = true;
            dialog.FindControl<CheckBox>("UseUnc")!.IsChecked = false;
            dialog.FindControl<TimePicker>("BackupTime")!.SelectedTime = new TimeSpan(4, 30, 0);
            // The delete commands clear the second and third backup paths. The Path2 text box only
            // follows the view model after RunJobs.
            vm.DeleteFolder2Command.Execute(null);
            vm.DeleteFolder3Command.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("", dialog.FindControl<TextBox>("Path2")!.Text);

            var saved = TouristEnv.Saved();
            // Booleans are written as "True"/"False" and the time as two-digit hours and minutes,
            // so 4:30 becomes "04:30".
            Assert.Equal(("127.0.0.1", "backup", "12", "True", "False", "04:30"), (saved.Read("Backup", "UNC_Server"), saved.Read("Backup", "UNC_ShareName"),
                saved.Read("Backup", "ANZAHL"), saved.Read("Backup", "AdditionalBackups"), saved.Read("Backup", "USE_UNC"), saved.Read("Backup", "BackupTime")));
            Assert.Equal(("", ""), (saved.Read("Backup", "Laufwerk2"), saved.Read("Backup", "Laufwerk3")));
            // The saved password is not the plain text but decrypts back to it.
            Assert.NotEqual("neu", saved.Read("Backup", "UNC_Password"));
            Assert.Equal("neu", AppHelpers.UnCrypt(saved.Read("Backup", "UNC_Password")));
            // Clearing the field stores an empty string rather than an encrypted empty password.
            dialog.FindControl<TextBox>("UncPassword")!.Text = "";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("", TouristEnv.Saved().Read("Backup", "UNC_Password"));
            dialog.Close();
        });
    }
}
