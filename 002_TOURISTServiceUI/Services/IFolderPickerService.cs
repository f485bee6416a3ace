/*
 * Declares an asynchronous folder picker that returns a storage folder or null.
 */
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace TOURISTServiceUI.Services {
    public interface IFolderPickerService {
        Task<IStorageFolder?> PickFolderAsync(string title);
    }
}
