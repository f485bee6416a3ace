/*
 * Checks the INI settings file, the backup listing and the string cipher against real files in
 * temporary folders. For the INI it covers parsing, escaping, typed reads and saving. For backups
 * it covers which folder layouts count, how they are sorted and how they are described. For the
 * cipher it checks that encryption is randomised yet round-trips, while a changed byte, a wrong
 * secret or malformed input throws.
 */
using System.Security.Cryptography;
using TOURISTServiceUI;
using TOURISTServiceUI.FileSystem;

namespace Tests.TouristService;

// IniFile, BackUpFileSystem.LoadFiles and StringCipher: the files the program keeps its settings and backups in.
public class FileTests
{
    [Fact]
    public void IniFile_parses_escapes_reads_typed_and_saves()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tourist-ini").FullName, "a.ini");
        // The text holds a key before any section, padded and mixed-case names, a non-numeric
        // count, and an escaped backslash, semicolon and newline in Pfad.
        File.WriteAllText(path, "; Kommentar\nfrei=ohne Abschnitt\n[EES]\n IpAdresse = 10.0.0.5 \nPORT=2\n[Backup]\nUSE_UNC=yes\nAdditionalBackups=0\n" +
            "ANZAHL=x7\nPfad=C:\\\\Daten\\;Sicher\\nZeile2\n[Leer]\nnur=1\n");
        var ini = new IniFile(path);
        ini.Load();

        Assert.Equal("ohne Abschnitt", ini.Read("", "frei"));
        // Section and key names match regardless of case, and blanks around keys and values are
        // trimmed.
        Assert.Equal("10.0.0.5", ini.Read("ees", "ipadresse"));
        Assert.Equal(2, ini.Read<int>("EES", "PORT", 0));
        // "yes" reads as true and "0" as false; "x7" is not an int, so the default 25 comes back.
        Assert.True(ini.Read<bool>("Backup", "USE_UNC", false));
        Assert.False(ini.Read<bool>("Backup", "AdditionalBackups", true));
        Assert.Equal(25, ini.Read<int>("Backup", "ANZAHL", 25));
        Assert.Equal("fehlt", ini.Read("Backup", "Laufwerk", "fehlt"));
        // The escapes \\, \; and \n decode to a backslash, a semicolon and a line break.
        Assert.Equal("C:\\Daten;Sicher\nZeile2", ini.Read("Backup", "Pfad"));

        ini.DeleteKey("Leer", "nur");
        ini.DeleteKey("Backup", "ANZAHL");
        ini.Write("Backup", "Neu", "a;b\\c");
        ini.Write("Backup", "Laufwerk2", "D:\\neu\\rot");
        ini.Save();
        var text = File.ReadAllText(path);
        Assert.StartsWith("; Kommentar", text);
        // Deleting the only key of [Leer] drops its section header on save, while the leading
        // comment line is kept.
        Assert.DoesNotContain("[Leer]", text);
        // On write, a semicolon becomes \; and a backslash becomes \\.
        Assert.Contains("Neu=a\\;b\\\\c", text);

        var reloaded = new IniFile(path);
        reloaded.Load();
        Assert.Equal("a;b\\c", reloaded.Read("Backup", "Neu"));
        // Since backslashes are doubled on write, the \n and \r in this path survive as text
        // instead of turning into control characters.
        Assert.Equal("D:\\neu\\rot", reloaded.Read("Backup", "Laufwerk2"));
        Assert.Equal("C:\\Daten;Sicher\nZeile2", reloaded.Read("Backup", "Pfad"));
        // A deleted key reads back as an empty string.
        Assert.Equal("", reloaded.Read("Backup", "ANZAHL"));
    }

    [Fact]
    public void LoadFiles_lists_only_database_timestamp_sql_files_newest_first()
    {
        var root = Directory.CreateTempSubdirectory("tourist-backups").FullName;
        void Put(string relative, int bytes = 0)
        {
            var file = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, new byte[bytes]);
        }
        // Backups lie at root/database/timestamp/file.sql; this one is 3 × 1024 × 1024 / 2 =
        // 1,572,864 bytes, 1.5 MiB.
        Put("tourist/2024010112000000/export.sql", 3 * 1024 * 1024 / 2);
        // An upper-case .SQL extension is accepted.
        Put("tourist/2025061523595959/export.SQL");
        Put("touristpro1/2023123100000000/export.sql");
        // These must be skipped: a folder that is not a timestamp, a .txt file, a .sql one level
        // too deep, and one directly in the root.
        Put("tourist/keinDatum/export.sql");
        Put("tourist/2025061523595959/export.txt");
        Put("tourist/2025061523595959/tiefer/export.sql");
        Put("export.sql");

        var items = BackUpFileSystem.LoadFiles(root);

        Assert.Equal(["tourist", "tourist", "touristpro1"], items.Select(i => i.DataBaseName));
        // The 16-digit folder name is yyyyMMddHHmmss plus two digits of hundredths, so a trailing
        // 59 yields 590 ms; the newest backup comes first.
        Assert.Equal([new DateTime(2025, 6, 15, 23, 59, 59, 590), new DateTime(2024, 1, 1, 12, 0, 0), new DateTime(2023, 12, 31)],
            items.Select(i => i.CreationDate));
        // The size is shown in MiB with two decimals and a point.
        Assert.Equal("1.50 MiB", items[1].FileSize);
        Assert.Equal(Path.Combine(root, "tourist", "2024010112000000", "export.sql"), items[1].FilePath);
        // Drive is the file system root and BaseFolder the name of the scanned folder.
        Assert.Equal(("/", Path.GetFileName(root), "export.sql"), (items[1].Drive, items[1].BaseFolder, items[1].FileName));
        Assert.Empty(BackUpFileSystem.LoadFiles(Path.Combine(root, "fehlt")));
    }

    [Fact]
    public void StringCipher_round_trips_and_refuses_a_changed_payload_or_secret()
    {
        var payload = StringCipher.Encrypt("[\"pw1\",\"pw2\",\"pw3\",\"pw4\"]", "geheim");
        // Two encryptions of the same text differ, so each payload carries random data of its own.
        Assert.NotEqual(payload, StringCipher.Encrypt("[\"pw1\",\"pw2\",\"pw3\",\"pw4\"]", "geheim"));
        Assert.Equal("[\"pw1\",\"pw2\",\"pw3\",\"pw4\"]", StringCipher.Decrypt(payload, "geheim"));

        var bytes = Convert.FromBase64String(payload);
        // Flipping one bit of the last byte must make decryption fail.
        bytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => StringCipher.Decrypt(Convert.ToBase64String(bytes), "geheim"));
        Assert.ThrowsAny<CryptographicException>(() => StringCipher.Decrypt(payload, "anders"));
        // Text that is not Base64, and 40 zero bytes, also fail with a CryptographicException
        // rather than another exception type.
        Assert.ThrowsAny<CryptographicException>(() => StringCipher.Decrypt("kein base64!", "geheim"));
        Assert.ThrowsAny<CryptographicException>(() => StringCipher.Decrypt(Convert.ToBase64String(new byte[40]), "geheim"));
        // A whitespace-only secret is refused already at encryption.
        Assert.ThrowsAny<ArgumentException>(() => StringCipher.Encrypt("x", " "));
    }
}
