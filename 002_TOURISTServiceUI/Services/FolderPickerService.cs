/*
 * Opens a single-folder picker on the window given at construction and returns the first chosen
 * folder, or null when the dialog returns no selection.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace TOURISTServiceUI.Services;

public class FolderPickerService : IFolderPickerService
{
    private Window _window;

    public FolderPickerService(Window window)
    {
        _window = window;
    }

    public async Task<IStorageFolder> PickFolderAsync(string title)
    {
        var folderOptions = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };

        var result = await _window.StorageProvider.OpenFolderPickerAsync(folderOptions);

        return result.Count > 0 ? result[0] : null;
    }
}
