/*
 * Names the two target invoice formats and carries the paths to the font, the bold font and the
 * sRGB ICC profile used for PDF export; WindowsDefaults fills all three from the Windows system
 * folder.
 */
namespace ElectronicInvoice.Export;

public enum ElectronicInvoiceFormat
{
    ZugferdEn16931,
    XRechnung30,
}

public sealed class ZugferdPdfOptions
{
    public string FontPath { get; init; }
    public string BoldFontPath { get; init; }
    public string SrgbIccProfilePath { get; init; }

    public static ZugferdPdfOptions WindowsDefaults()
    {
        // On any other system the caller must set the paths itself; none of the built paths is
        // checked for existence here.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Bitte Schrift und ICC-Profil explizit angeben.");

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return new ZugferdPdfOptions
        {
            FontPath = Path.Combine(windows, "Fonts", "arial.ttf"),
            BoldFontPath = Path.Combine(windows, "Fonts", "arialbd.ttf"),
            SrgbIccProfilePath = Path.Combine(windows, "System32", "spool", "drivers", "color", "sRGB Color Space Profile.icm")
        };
    }
}
