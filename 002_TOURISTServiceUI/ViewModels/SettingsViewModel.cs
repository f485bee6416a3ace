/*
 * Holds the settings form's bindable values: network share credentials, two extra backup folders,
 * a backup time and a count, each raising change notifications through SetProperty. Folder paths
 * are filled by picking through the injected picker service or cleared by the delete commands. The
 * four commands are created lazily on first access and cached. No member here reads or writes the
 * INI file.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TOURISTServiceUI.Services;

namespace TOURISTServiceUI.ViewModels;

public class SettingsModel : ViewModelBase
{
    private readonly IFolderPickerService _folderPicker;

    public SettingsModel(IFolderPickerService folderPicker)
    {
        _folderPicker = folderPicker;
    }

    private bool _useUnc;

    public bool UseUnc
    {
        get => _useUnc;
        set => SetProperty(ref _useUnc, value);
    }

    private string _uncUsername = "";

    public string UncUsername
    {
        get => _uncUsername;
        set => SetProperty(ref _uncUsername, value);
    }

    private string _uncShareName = "";

    public string UncShareName
    {
        get => _uncShareName;
        set => SetProperty(ref _uncShareName, value);
    }

    private string _uncServer = "";

    public string UncServer
    {
        get => _uncServer;
        set => SetProperty(ref _uncServer, value);
    }

    private string _uncDomain = "";

    public string UncDomain
    {
        get => _uncDomain;
        set => SetProperty(ref _uncDomain, value);
    }

    private string _uncPassword = "";

    public string UncPassword
    {
        get => _uncPassword;
        set => SetProperty(ref _uncPassword, value);
    }

    private bool _useAdditionalBackups;

    public bool UseAdditionalBackups
    {
        get => _useAdditionalBackups;
        set => SetProperty(ref _useAdditionalBackups, value);
    }

    private string _backupPath2 = "";

    public string BackupPath2
    {
        get => _backupPath2;
        set => SetProperty(ref _backupPath2, value);
    }

    private string _backupPath3 = "";

    public string BackupPath3
    {
        get => _backupPath3;
        set => SetProperty(ref _backupPath3, value);
    }

    /// <summary>
    /// Has no initializer, so it is null until first assigned.
    /// </summary>
    private string _backupTime;

    public string BackupTime
    {
        get => _backupTime;
        set => SetProperty(ref _backupTime, value);
    }

    /// <summary>
    /// Nullable, so an empty input can be represented as null instead of zero.
    /// </summary>
    private int? _anzahl;

    public int? ANZAHL
    {
        get => _anzahl;
        set => SetProperty(ref _anzahl, value);
    }

    private AsyncRelayCommand? _pickFolder2Command;
    /// <summary>
    /// Created on first read and reused, so every binding gets the same instance. By default the
    /// toolkit command reports it cannot execute while a pick is still running, so a second click
    /// is ignored.
    /// </summary>
    public IAsyncRelayCommand PickFolder2Command =>
        _pickFolder2Command ??= new AsyncRelayCommand(PickFolder2);

    private AsyncRelayCommand? _deleteFolder2Command;
    public IAsyncRelayCommand DeleteFolder2Command =>
        _deleteFolder2Command ??= new AsyncRelayCommand(DeleteFolder2);

    private AsyncRelayCommand? _pickFolder3Command;
    public IAsyncRelayCommand PickFolder3Command =>
        _pickFolder3Command ??= new AsyncRelayCommand(PickFolder3);

    private AsyncRelayCommand? _deleteFolder3Command;
    public IAsyncRelayCommand DeleteFolder3Command =>
        _deleteFolder3Command ??= new AsyncRelayCommand(DeleteFolder3);

    public async Task PickFolder2()
    {
        var folder = await _folderPicker.PickFolderAsync("Wählen Sie einen Ordner");

        // The picker service returns null when nothing was chosen, which leaves the existing path
        // unchanged.
        if (folder != null)
        {
            BackupPath2 = folder.Path.IsAbsoluteUri ?
                folder.Path.LocalPath :
                folder.Path.ToString();
        }
    }

    /// <summary>
    /// Clearing completes synchronously. An exception from the setter or its change handlers is
    /// returned as a faulted task rather than thrown, so the async command observes it.
    /// </summary>
    public Task DeleteFolder2()
    {
        try
        {
            BackupPath2 = "";
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public async Task PickFolder3()
    {
        var folder = await _folderPicker.PickFolderAsync("Wählen Sie einen Ordner");

        if (folder != null)
        {
            // Same conversion as for the second folder: an absolute URI yields its local path,
            // otherwise its string form is stored.
            BackupPath3 = folder.Path.IsAbsoluteUri ?
                folder.Path.LocalPath :
                folder.Path.ToString();
        }
    }

    /// <summary>
    /// Mirrors DeleteFolder2 for the third path, returning a faulted task instead of throwing.
    /// </summary>
    public Task DeleteFolder3()
    {
        try
        {
            BackupPath3 = "";
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
}
