/*
 * Holds process-wide settings: the INI and log file paths, resolved once when the type first
 * initializes, and a shared, replaceable, nullable INI reader.
 */
using TOURISTServiceUI.FileSystem;
using TOURISTServiceShared;

namespace TOURISTServiceUI.Services;

public static class AppServices
{
    public static string IniFileName { get; } = ApplicationPaths.GetIniFileName();

    public static string LogFilename { get; } = ApplicationPaths.GetLogFileName("TOURISTServiceUI");

    public static IniFile? Ini { get; set; } = new (IniFileName);
}
