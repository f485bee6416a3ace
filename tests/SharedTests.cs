/*
 * Checks the backup-folder helpers: a write probe that creates the folder and cleans up after
 * itself, and an error naming the step that failed. It also checks the default root used for a
 * blank setting and the creation of a file's parent folders.
 */
using TOURISTServiceShared;

namespace Tests;

public class SharedTests
{
    [Fact]
    public void BackupFolderCheck_PassesOnWritableFolder_AndLeavesNoProbeFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "backup-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The folder does not exist yet; Check creates it, and the empty listing shows its
            // probe file was removed again.
            BackupFolderPermissions.Check(folder);
            Assert.True(Directory.Exists(folder));
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void BackupFolderCheck_NamesTheFailedOperation()
    {
        var file = Path.GetTempFileName();
        try
        {
            // A path below an ordinary file cannot be created, so the IOException must come from
            // the creation step, named at the start of the message.
            var error = Assert.Throws<IOException>(() => BackupFolderPermissions.Check(Path.Combine(file, "sub")));
            Assert.StartsWith("Erstellen im Sicherungsordner", error.Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void GetBackupDirectory_UsesConfiguredOrDefaultRoot()
    {
        Assert.Equal(Path.Combine("/data", "Tourist_Datensicherung"), BackupFolderPermissions.GetBackupDirectory("/data"));
        Assert.Equal(
            Path.Combine(BackupFolderPermissions.GetDefaultBackupRoot(), "Tourist_Datensicherung"),
            BackupFolderPermissions.GetBackupDirectory(" "));
        Assert.True(Path.IsPathFullyQualified(BackupFolderPermissions.GetBackupDirectory(" ")));
    }

    [Fact]
    public void EnsureParentDirectory_CreatesParent_AndRejectsBareFileName()
    {
        var parent = Path.Combine(Path.GetTempPath(), "paths-" + Guid.NewGuid().ToString("N"), "Logs");
        // Both missing levels, the GUID folder and Logs, are created; deleting the GUID folder
        // below removes both.
        ApplicationPaths.EnsureParentDirectory(Path.Combine(parent, "app.txt"));
        Assert.True(Directory.Exists(parent));
        Directory.Delete(Path.GetDirectoryName(parent)!, true);

        // A bare file name has no parent directory to create and is refused.
        Assert.Throws<ArgumentException>(() => ApplicationPaths.EnsureParentDirectory("app.txt"));
    }
}
