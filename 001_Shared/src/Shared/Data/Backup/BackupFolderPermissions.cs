/*
 * Checks that a backup folder can be created, listed, written and read back, and works out where
 * that folder lives. The public Check runs the internal Check against the real file system through
 * FileSystemAccess, and the interface lets another implementation take its place. The internal
 * Check runs its steps in order and records the current step, so a failure message names it.
 * Afterwards it tries to delete and close its probe file, and it throws the collected errors at
 * the end.
 */
namespace TOURISTServiceShared;

public static class BackupFolderPermissions {
    public static void Check(string path) {
        Check(path, new FileSystemAccess());
    }

    public static string GetDefaultBackupRoot() {
        var system_directory = Environment.GetFolderPath(
            Environment.SpecialFolder.System);

        // Ohne Systemordner (Linux, macOS) ist das Stammverzeichnis die Wurzel.
        return Path.GetPathRoot(system_directory) ?? "/";
    }

    /// <summary>
    /// A null or blank setting falls back to the default root, so "D:\Daten" gives
    /// "D:\Daten\Tourist_Datensicherung".
    /// </summary>
    public static string GetBackupDirectory(string configuredRoot) {
        var root = string.IsNullOrWhiteSpace(configuredRoot)
            ? GetDefaultBackupRoot()
            : configuredRoot;

        return Path.Combine(root, "Tourist_Datensicherung");
    }

    internal static void Check(string path, IBackupFolderAccess access) {
        // The step name goes into the error message, and it is set to Lesen twice because both
        // listing and reading back count as reading.
        var operation = "Erstellen";
        string? test_file_path = null;
        var test_file_created = false;
        Stream? test_file = null;
        Exception? first_error = null;

        try {
            access.CreateDirectory(path);

            operation = "Lesen";
            access.ListDirectory(path);

            operation = "Schreiben";
            // A new GUID in N format (32 hex digits) makes the name unique, and CreateNew fails
            // rather than touch an existing file.
            test_file_path = Path.Combine(
                path, ".tourist-permission-" + Guid.NewGuid().ToString("N") + ".tmp");
            test_file = access.CreateFile(
                test_file_path,
                FileOptions.DeleteOnClose);
            // This is set only after CreateFile returns, so cleanup deletes only a file this call
            // created.
            test_file_created = true;
            test_file.WriteByte(90);
            test_file.Flush();

            operation = "Lesen";
            access.ReadFile(test_file_path);

            // Der DeleteOnClose-Handle bleibt mit geöffnetem test_file im finally-Block.
        } catch (Exception error)
            when (error is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException) {
            // Only the four filtered exception types are wrapped here. Any other exception leaves
            // after the finally blocks, and the throw at the end is not reached.
            first_error = new IOException(
                $"{operation} im Sicherungsordner '{path}' fehlgeschlagen: {error.Message}",
                error);
        } finally {
            try {
                if (test_file_created && test_file_path is not null) {
                    try {
                        // The handle was opened with FileShare.Delete, so the file can be deleted
                        // while test_file is still open.
                        access.DeleteFile(test_file_path);
                    } catch (Exception error)
                        when (error is IOException or UnauthorizedAccessException) {
                        var delete_error = new IOException(
                            "Löschen der Prüfdatei '" + test_file_path + "' fehlgeschlagen: "
                                + error.Message,
                            error);

                        // A single error is kept as it is. A second one is paired with it in an
                        // AggregateException, which nests again if closing also fails.
                        first_error = first_error is null
                            ? delete_error
                            : new AggregateException(first_error, delete_error);
                    }
                }
            } finally {
                // The nested finally closes the handle even if deleting threw an exception that
                // the filter does not match.
                try {
                    test_file?.Dispose();
                } catch (Exception error)
                    when (error is IOException or UnauthorizedAccessException) {
                    var close_error = new IOException(
                        "Löschen der Prüfdatei '" + test_file_path
                            + "' beim Schließen fehlgeschlagen: " + error.Message,
                        error);

                    first_error = first_error is null
                        ? close_error
                        : new AggregateException(first_error, close_error);
                }
            }
        }

        if (first_error is not null) {
            throw first_error;
        }
    }

    private sealed class FileSystemAccess : IBackupFolderAccess {
        public void CreateDirectory(string path) {
            Directory.CreateDirectory(path);
        }

        public void ListDirectory(string path) {
            // MoveNext makes the directory actually open, so missing read rights show up here. An
            // empty directory just returns false.
            using var entries = Directory.EnumerateFileSystemEntries(path)
                .GetEnumerator();
            _ = entries.MoveNext();
        }

        public Stream CreateFile(string path, FileOptions options) {
            return new FileStream(
                path, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096, options);
        }

        public void ReadFile(string path) {
            // The sharing flags must allow for the writing handle that is still open, or this open
            // fails.
            using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // ReadByte returns -1 on an empty file, so a lost write fails too, and Check reports
            // the failure under Lesen.
            if (input.ReadByte() != 90) {
                throw new IOException(
                    "Die Prüfdatei konnte nicht korrekt gelesen werden.");
            }
        }

        public void DeleteFile(string path) {
            File.Delete(path);
        }
    }
}

internal interface IBackupFolderAccess {
    void CreateDirectory(string path);
    void ListDirectory(string path);
    Stream CreateFile(string path, FileOptions options);
    void ReadFile(string path);
    void DeleteFile(string path);
}
