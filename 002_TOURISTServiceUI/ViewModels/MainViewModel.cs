/*
 * Drives the main window. Three commands start a backup, a health check or a restore on their
 * workers, and all of them share one cancellation source and one set of progress, status and
 * enable flags. Workers report through OnProgressUpdated, which moves onto the UI thread and
 * copies the value and message into the bound properties. On the final report (IsRunning false) it
 * re-enables the start commands, disposes the cancellation source and reloads the backup list
 * after a backup or restore. The backup list comes from a given path, the INI drive setting or a
 * default root.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using System.Threading;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;

namespace TOURISTServiceUI.ViewModels;

public class MainViewModel : ViewModelBase
{
    // Services
    private readonly BackupWorker _backupWorker;
    private readonly RestoreWorker _restoreWorker;
    private readonly HealthCheckWorker _healthCheckWorker;

    private readonly ICommand _cancelRestoreCommand;

    /// <summary>
    /// Shared by all three operations. Each start replaces it, and the final progress report
    /// disposes it and sets it to null. Cancel therefore targets whichever operation is current and
    /// does nothing through ?. once it is null.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    private string _serverPort;

    public string ServerPort
    {
        get => _serverPort;
        set => SetProperty(ref _serverPort, value);
    }

    private bool _connectionPossible;

    /// <summary>
    /// Setter only, so it can be assigned and raise a change notification but not be read back
    /// through the property.
    /// </summary>
    public bool ConnectionPossible
    {
        set => SetProperty(ref _connectionPossible, value);
    }

    private bool _actionPossible;

    public bool ActionPossible
    {
        get => _actionPossible;
        set => SetProperty(ref _actionPossible, value);
    }

    private double _progressValue;
    private double _progressMaximum = 100;

    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    public double ProgressMaximum
    {
        get => _progressMaximum;
        set => SetProperty(ref _progressMaximum, value);
    }

    private string _progressText = "Bereit";

    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    private string _statusText = "";

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private BackUpFileInformation _selectedBackup;

    public BackUpFileInformation SelectedBackup
    {
        get => _selectedBackup;
        set => SetProperty(ref _selectedBackup, value);
    }

    private double _driveUsage;

    public double DriveUsage
    {
        get => _driveUsage;
        set => SetProperty(ref _driveUsage, value);
    }

    private DriveInformation _selectedDrive;

    public DriveInformation SelectedDrive
    {
        get => _selectedDrive;
        set => SetProperty(ref _selectedDrive, value);
    }

    private ObservableCollection<DriveInformation> _driveList;

    public ObservableCollection<BackUpFileInformation> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public ObservableCollection<DriveInformation> DrivesList
    {
        get => _driveList;
        set => SetProperty(ref _driveList, value);
    }

    private ObservableCollection<BackUpFileInformation> _items;
    private bool _isStartBackupEnabled = true;
    /// <summary>
    /// Restore uses the same flag as backup, so one running operation blocks all three start
    /// commands.
    /// </summary>
    private bool IsStartRestoreEnabled => IsStartBackupEnabled;

    /// <summary>
    /// Raises CanExecuteChanged on all three start commands so bound buttons re-query together.
    /// Assigning the current value raises nothing. The ?. guards cover the constructor, where the
    /// commands are still null.
    /// </summary>
    private bool IsStartBackupEnabled
    {
        get => _isStartBackupEnabled;
        set
        {
            if (_isStartBackupEnabled != value)
            {
                _isStartBackupEnabled = value;
                OnPropertyChanged(nameof(IsStartBackupEnabled));
                (StartBackupCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (CheckHealth as RelayCommand)?.RaiseCanExecuteChanged();
                (StartRestoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _isCancelBackupEnabled;

    /// <summary>
    /// Enables the cancel command for whichever operation is running, since backup, health check
    /// and restore all set it.
    /// </summary>
    private bool IsCancelBackupEnabled
    {
        get => _isCancelBackupEnabled;
        set
        {
            if (_isCancelBackupEnabled != value)
            {
                _isCancelBackupEnabled = value;
                OnPropertyChanged(nameof(IsCancelBackupEnabled));
                (CancelBackupCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _isCancelRestoreEnabled;

    public bool IsCancelRestoreEnabled
    {
        get => _isCancelRestoreEnabled;
    }

    public ICommand StartBackupCommand { get; }
    public ICommand CheckHealth { get; }
    public ICommand CancelBackupCommand { get; }
    public ICommand StartRestoreCommand { get; }

    private void StartBackupTask(object parameter)
    {
        _cancellationTokenSource = new CancellationTokenSource();

        ActionPossible = false;
        // Cleared before the worker starts, so a second click cannot launch a parallel run that
        // would overwrite the shared cancellation source.
        IsStartBackupEnabled = false;
        IsCancelBackupEnabled = true;

        ProgressValue = 0;
        ProgressText = "Starte...";
        StatusText = ProgressText;

        // The task is discarded, so completion and errors reach the view model only through
        // ProgressUpdated events.
        _ = _backupWorker.StartBackupAsync(_cancellationTokenSource.Token);
    }

    private void StartHealthCheck(object parameter)
    {
        _cancellationTokenSource = new CancellationTokenSource();

        ActionPossible = false;
        IsStartBackupEnabled = false;
        IsCancelBackupEnabled = true;

        ProgressValue = 0;
        ProgressText = "Starte...";
        StatusText = ProgressText;

        _ = _healthCheckWorker.StartHealthAsync(_cancellationTokenSource.Token);
    }

    /// <summary>
    /// Only requests cancellation and updates the text; the start commands come back with the
    /// worker's final report. A backup already inside BackupAll still finishes, so its final
    /// message replaces "Abgebrochen".
    /// </summary>
    private void CancelBackupTask(object parameter)
    {
        _cancellationTokenSource?.Cancel();
        IsCancelBackupEnabled = false;
        ProgressText = "Abgebrochen";
        StatusText = ProgressText;
    }

    private void StartRestoreTask(object parameter)
    {
        // With no backup selected, it resets the cancel state and refreshes the list instead of
        // starting a restore.
        if (SelectedBackup == null)
        {
            CancelBackupTask(parameter);
            UpdateItems();
            return;
        }

        _cancellationTokenSource = new CancellationTokenSource();

        ActionPossible = false;
        IsStartBackupEnabled = false;
        IsCancelBackupEnabled = true;

        ProgressValue = 0;
        ProgressText = "Starte...";
        StatusText = ProgressText;

        _ = _restoreWorker.StartRestoreAsync(SelectedBackup.FilePath, _cancellationTokenSource.Token);
    }

    private void CancelRestoreTask(object parameter)
    {
        _cancellationTokenSource?.Cancel();
        IsCancelBackupEnabled = false;
        ProgressText = "Abgebrochen";
        StatusText = ProgressText;
    }

    private void OnProgressUpdated(object sender, ProgressEventArgs e)
    {
        // Workers raise events from background threads, so every property change is posted to the
        // UI thread.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            ProgressValue = e.Value;
            ProgressText = e.Message;
            StatusText = ProgressText;
            // Stays false for intermediate reports and becomes true only with the final one.
            ActionPossible = !e.IsRunning;

            if (!e.IsRunning)
            {
                IsStartBackupEnabled = true;
                IsCancelBackupEnabled = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;

                // The sender is the worker itself, because workers re-raise forwarded events with
                // this as sender. Health-check reports therefore never reload the list.
                if (sender is BackupWorker || sender is RestoreWorker)
                    UpdateItems();
            }
        });
    }

    public void UpdateItems(string path = null)
    {
        // A non-blank path argument wins. Otherwise the Backup/Laufwerk INI entry is used, with
        // the default root when Ini is null. For example, "  " counts as blank and falls through
        // to the INI value.
        var value = !string.IsNullOrWhiteSpace(path)
            ? path
            : AppServices.Ini?.Read("Backup", "Laufwerk", TOURISTServiceShared.BackupFolderPermissions.GetDefaultBackupRoot()) ?? TOURISTServiceShared.BackupFolderPermissions.GetDefaultBackupRoot();

        // Replaces the whole collection through the property, so the view is notified once rather
        // than per item.
        Items = BackUpFileSystem.LoadFiles(TOURISTServiceShared.BackupFolderPermissions.GetBackupDirectory(value));
    }

    /// <summary>
    /// The workers are created and subscribed before the commands, so no command can run without
    /// its progress handler. The backup list is loaded from the INI during construction.
    /// </summary>
    public MainViewModel()
    {
        _backupWorker = new BackupWorker();
        _backupWorker.ProgressUpdated += OnProgressUpdated;

        _healthCheckWorker = new HealthCheckWorker();
        _healthCheckWorker.ProgressUpdated += OnProgressUpdated;

        CheckHealth = new RelayCommand(
             StartHealthCheck,
             () => IsStartBackupEnabled
         );

        StartBackupCommand = new RelayCommand(
            StartBackupTask,
            () => IsStartBackupEnabled
        );

        CancelBackupCommand = new RelayCommand(
            CancelBackupTask,
            () => IsCancelBackupEnabled
        );

        _restoreWorker = new RestoreWorker();
        _restoreWorker.ProgressUpdated += OnProgressUpdated;

        StartRestoreCommand = new RelayCommand(
            StartRestoreTask,
            () => IsStartRestoreEnabled
        );

        _cancelRestoreCommand = new RelayCommand(
            CancelRestoreTask,
            () => IsCancelRestoreEnabled
        );

        UpdateItems();

        // Assigned to the field rather than DrivesList, so no change notification is raised.
        _driveList = BackUpFileSystem.DriveList();
    }
}
