/*
 * Builds the service's settings and log file paths under one shared data directory, and creates a
 * file's parent folder when needed. Both file-name helpers recompute that directory on every call,
 * and nothing else here creates folders, so EnsureParentDirectory must run before a file is
 * written there.
 */
namespace TOURISTServiceShared;

public static class ApplicationPaths {
    /// <summary>
    /// Resolves the machine-wide application-data directory under PeltaRix.
    /// If that cannot be determined, it falls back to the user's local data
    /// directory (AppData\Local on Windows, $HOME/.local/share elsewhere).
    /// </summary>
    public static string GetApplicationDataDirectory() {
        var is_windows = OperatingSystem.IsWindows();

        var base_directory
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // An empty result, as when the special folder is undefined, fails this check and takes the
        // fallback.
        if (!Path.IsPathFullyQualified(base_directory)) {
            var home
                = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!Path.IsPathFullyQualified(home)) {
                // A relative home would make the fallback depend on the working directory, so it
                // throws instead.
                throw new InvalidOperationException(
                    "A fully qualified application-data directory could not be determined.");
            }

            base_directory = is_windows
                ? Path.Combine(home, "AppData", "Local")
                : Path.Combine(home, ".local", "share");
        }

        return Path.Combine(base_directory, "PeltaRix", "Tourist Service");
    }

    public static string GetIniFileName() {
        return Path.Combine(GetApplicationDataDirectory(), "tourist-service.ini");
    }

    public static string GetLogFileName(string applicationName) {
        // For "api" this yields …\Tourist Service\Logs\api-.txt.
        return Path.Combine(
            GetApplicationDataDirectory(), "Logs", applicationName + "-.txt");
    }

    public static void EnsureParentDirectory(string filePath) {
        var parent_directory = Path.GetDirectoryName(filePath);

        // A bare name like "x.ini" gives an empty directory and a root gives null; both are
        // rejected.
        if (string.IsNullOrWhiteSpace(parent_directory)) {
            throw new ArgumentException(
                "The file path must include a parent directory.", nameof(filePath));
        }

        Directory.CreateDirectory(parent_directory);
    }
}
