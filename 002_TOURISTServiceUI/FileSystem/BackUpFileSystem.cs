/*
 * Recursively scans a backup folder for .sql files stored as database folder, then timestamp
 * folder, then file. Each match becomes a BackUpFileInformation, and the list comes back newest
 * first. Ready drives are listed with their size and usage figures. An INI setting can drop
 * unknown, network, optical and RAM drives from that list. Both methods skip an entry that fails
 * on its own, but return an empty collection if the whole enumeration fails.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Serilog;
using TOURISTServiceShared;
using TOURISTServiceUI.Services;

namespace TOURISTServiceUI.FileSystem;

// Lesende Sicht einer bereits vorhandenen Sicherungsdatei.
public class BackUpFileInformation
{
    // Properties are used for Binding to UI
    public string Drive { get => _drive; set => _drive = value; }// Laufwerk;
    public string BaseFolder { get => _folder; set => _folder = value; }// Basisordner;
    public string DataBaseName { get; init; } = string.Empty;
    public DateTime CreationDate { get; init; } // Erstellungsdatum;
    public string FileName { get => _fileName; set => _fileName = value; }// Dateiname;
    public string FileSize { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;


    private string _drive = string.Empty; // Laufwerk;
    private string _folder = string.Empty; // Basisordner;
    private string _fileName = string.Empty; // Dateiname;
}

// Lädt Sicherungsketten tolerant aus Unterordnern; fehlerhafte Einträge überspringen.
public static class BackUpFileSystem
{
    // Filterwert zum Filtern der Laufwerke.
    // true  = Zeige nur kompatible Laufwerke (z.B: SSD,HDD,USB)
    // false = Zeige alle gefundenen Laufwerke (z.B: SSD,HDD,USB, Netzwerk, CD)
    private static bool ShowCompatibleDrivesOnly { get; } = AppServices.Ini?.Read<bool>("Backup", "CompatibleOnly", false) ?? false;

    // Ordner nach .sql-Sicherungsdateien durchsuchen.
    public static ObservableCollection<BackUpFileInformation> LoadFiles(string folderName)
    {
        ObservableCollection<BackUpFileInformation> items = new ObservableCollection<BackUpFileInformation>();

        try
        {
            // The enumeration is lazy, so an error raised while walking the directories reaches
            // the outer catch and discards every item gathered so far.
            foreach (var file in Directory.EnumerateFiles(folderName, "*", SearchOption.AllDirectories))
            {
                if (!string.Equals(Path.GetExtension(file), ".sql", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // A file at "Shop\<timestamp>\dump.sql" below the root splits into three
                    // parts: database name, timestamp folder and file name.
                    var parts = Path.GetRelativePath(folderName, file).Split(
                        new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                        StringSplitOptions.RemoveEmptyEntries);

                    // Files at any other depth are skipped, and so are files whose middle folder
                    // is not exactly 16 digits in year-month-day-hour-minute-second-hundredths
                    // form.
                    if (parts.Length != 3 || !DateTime.TryParseExact(
                        parts[1],
                        "yyyyMMddHHmmssff",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var creationDate))
                    {
                        continue;
                    }

                    // Drive and BaseFolder come from folderName, so they are the same for every
                    // item. Trimming the trailing separator keeps a root like "Backup\" from
                    // giving an empty folder name.
                    var item = new BackUpFileInformation
                    {
                        Drive = Path.GetPathRoot(folderName) ?? string.Empty,
                        BaseFolder = Path.GetFileName(Path.TrimEndingDirectorySeparator(folderName)),
                        DataBaseName = parts[0],
                        CreationDate = creationDate,
                        FileName = Path.GetFileName(file),
                        FileSize = SizeToMiB(new FileInfo(file).Length),
                        FilePath = file
                    };

                    items.Add(item);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    // Defekte Einträge oder Reparse-Umleitungen ignorieren.
                }
            }
        }
        catch (Exception)
        {
            // A failure outside a single entry replaces partial results with an empty list rather
            // than showing an incomplete one.
            items = new ObservableCollection<BackUpFileInformation>();
        }

        // OrderByDescending only yields a sequence, so it is copied into a new
        // ObservableCollection for binding.
        var sortedItems = items.OrderByDescending(x => x.CreationDate);
        var sorted = new ObservableCollection<BackUpFileInformation>();

        foreach (var item in sortedItems)
        {
            sorted.Add(item);

        }

        return sorted;
    }

    // Laufwerke der Anwendung für die Sicherung anzeigen.
    public static ObservableCollection<DriveInformation> DriveList()
    {
        ObservableCollection<DriveInformation> drives = new ObservableCollection<DriveInformation>();

        try
        {
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready are skipped before any size property is read,
                    // since those reads would fail.
                    if (!driveInfo.IsReady)
                        continue;

                    // When ShowCompatibleDrivesOnly is set, unknown, network, CD-ROM and RAM
                    // drives are left out; otherwise every ready drive is kept.
                    var driveType = driveInfo.DriveType;

                    // Optionaler Filter nach den für TOURISTServer möglichen Laufwerksarten.
                    if (ShowCompatibleDrivesOnly && driveType is
                        DriveType.Unknown or
                        DriveType.Network or
                        DriveType.CDRom or
                        DriveType.Ram)
                    {
                        continue;
                    }

                    var totalSize = driveInfo.TotalSize;
                    var freeSpace = driveInfo.AvailableFreeSpace;
                    var dtString = driveType.ToString();

                    // Usage is computed from AvailableFreeSpace, not TotalFreeSpace. For example,
                    // a total of 100 GiB with 25 GiB available gives 75 percent, and a zero total
                    // gives 0 instead of dividing by zero.
                    var item = new DriveInformation
                    {
                        Name = driveInfo.Name,
                        DriveType = dtString,
                        DriveFormat = driveInfo.DriveFormat,
                        CombinedDriveInfo = driveInfo.Name + " " + DriveInformation.DriveTypeGerman(dtString),
                        AvailableFreeSpace = (UInt64)freeSpace,
                        TotalFreeSpace = (UInt64)driveInfo.TotalFreeSpace,
                        TotalSize = (UInt64)totalSize,
                        DiskUsagePercent = totalSize > 0
                            ? ((double)(totalSize - freeSpace) / totalSize) * 100
                            : 0,
                    };

                    // Any exception for this drive jumps to the inner catch, so only that drive is
                    // missing from the list.
                    drives.Add(item);
                }
                catch (Exception)
                {
                    // einzelnes Laufwerk ignorieren
                }
            }
        }
        catch (Exception)
        {
            drives = new ObservableCollection<DriveInformation>();
        }

        return drives;
    }

    // Max. 2 Stellen nach dem Komma.
    private static string SizeToMiB(long size)
    {
        // For example, 1572864 bytes divided by 1048576 gives 1.5, shown as "1.50 MiB". Invariant
        // culture always uses a dot as the decimal separator.
        return (size / (1024.0 * 1024.0)).ToString(
            "N2",
            CultureInfo.InvariantCulture) + " MiB";
    }
}
