/*
 * Holds one drive's type, file-system format and space figures, plus a free-form combined text.
 * The space and type values are settable properties backed by private fields, while Name and
 * DiskUsagePercent can only be set at initialization. A static helper turns the drive-type names
 * Fixed, Removable and Network into German labels, passes any other value through unchanged, and
 * turns null into an empty string.
 */
using System.IO;

namespace TOURISTServiceUI.FileSystem
{
    public class DriveInformation
    {
        public string? Name { get; init; } = string.Empty;
        public string DriveType { get => _driveType; set => _driveType = value; }
        public string DriveFormat { get => _driveFormat; set => _driveFormat = value; }
        public ulong AvailableFreeSpace { get => _availableFreeSpace; set => _availableFreeSpace = value; }
        public ulong TotalFreeSpace { get => _totalFreeSpace; set => _totalFreeSpace = value; }
        public ulong TotalSize { get => _totalSize; set => _totalSize = value; }

        /// <summary>
        /// Nothing here derives this from TotalSize or the free-space values, so whoever creates
        /// the object must supply a matching figure.
        /// </summary>
        public double DiskUsagePercent { get; init; }

        private string _driveType = string.Empty;

        private string _driveFormat = string.Empty;
        private ulong _availableFreeSpace;
        private ulong _totalFreeSpace;
        private ulong _totalSize;

        /// <summary>
        /// Callers fill this text themselves; it is not built from the other properties.
        /// </summary>
        public string CombinedDriveInfo { get; set; } = string.Empty;

        /// <summary>
        /// Maps DriveInfo.DriveType (English) to a German label for UI display.
        /// </summary>
        public static string DriveTypeGerman(string? driveType) => driveType switch
        {
            "Fixed"     => "Festplatte",
            "Removable" => "Wechselmedium",
            "Network"   => "Netzlaufwerk",
            _           => driveType ?? string.Empty,
        };
    }
}
