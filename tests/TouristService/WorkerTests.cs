/*
 * Runs the backup, restore and health-check workers against a database server and an SMB share
 * started by test.sh, with credentials and paths taken from environment variables through
 * TouristEnv.Env. Each test seeds the INI, prepares databases with TouristEnv.Sql and collects
 * ProgressUpdated messages in a ConcurrentQueue, since the handlers may run on other threads. Most
 * outcomes are judged by the last message or by the files and rows the workers leave behind. The
 * backup test feeds its own export back through RestoreWorker and TouristDatabase.
 */
using System.Collections.Concurrent;
using TOURISTServiceShared;
using TOURISTServiceUI;
using TOURISTServiceUI.DataBase;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;

namespace Tests.TouristService;

// BackupWorker, RestoreWorker and HealthCheckWorker against MariaDB and Samba as test.sh starts them.
[Collection("TouristService")]
public class WorkerTests
{
    [Fact]
    public async Task Backup_writes_copies_and_share_then_restore_brings_rows_back()
    {
        string main = TouristEnv.TempDir(), second = TouristEnv.TempDir(), third = TouristEnv.TempDir();
        // With AdditionalBackups and USE_UNC on, one run must write to the main drive, both extra
        // drives and the share.
        TouristEnv.Ini(("Backup/Laufwerk", main), ("Backup/AdditionalBackups", true), ("Backup/Laufwerk2", second),
            ("Backup/Laufwerk3", third), ("Backup/USE_UNC", true), ("Backup/UNC_Server", "127.0.0.1"),
            ("Backup/UNC_ShareName", TouristEnv.Env("TS_SMB_SHARE")), ("Backup/UNC_Username", TouristEnv.Env("TS_SMB_USER")),
            ("Backup/UNC_Password", AppHelpers.Crypt(TouristEnv.Env("TS_SMB_PASSWORD"))));
        // The umlaut names check that export and import keep non-ASCII text intact end to end.
        TouristEnv.Sql("DROP DATABASE IF EXISTS tsbackup; CREATE DATABASE tsbackup;" +
            "CREATE TABLE tsbackup.adr (id INT PRIMARY KEY, name VARCHAR(40)); INSERT INTO tsbackup.adr VALUES (1,'Müller'),(2,'Weiß'),(3,'Ölberg');");

        var worker = new BackupWorker();
        var messages = new ConcurrentQueue<string>();
        worker.ProgressUpdated += (_, e) => messages.Enqueue(e.Message);
        await worker.StartBackupAsync(CancellationToken.None);
        Assert.Equal("Aufgabe Abgeschlossen", messages.Last());

        var backup = BackUpFileSystem.LoadFiles(BackupFolderPermissions.GetBackupDirectory(main)).Single(b => b.DataBaseName == "tsbackup");
        // The stamp is the name of the folder holding export.sql, giving
        // main/Tourist_Datensicherung/tsbackup/<stamp>/export.sql.
        var stamp = Path.GetFileName(Path.GetDirectoryName(backup.FilePath));
        Assert.Equal(Path.Combine(main, "Tourist_Datensicherung", "tsbackup", stamp!, "export.sql"), backup.FilePath);
        var content = File.ReadAllText(backup.FilePath);
        Assert.Contains("Ölberg", content);
        // Each extra drive is searched recursively and must hold exactly one export.sql with the
        // same content.
        foreach (var copy in new[] { second, third })
            Assert.Equal(content, File.ReadAllText(Directory.GetFiles(Path.Combine(copy, "Tourist_Datensicherung", "tsbackup"), "export.sql", SearchOption.AllDirectories).Single()));
        // The share copy sits under the same stamp folder as the main copy.
        Assert.Equal(content, File.ReadAllText(Path.Combine(TouristEnv.Env("TS_SMB_DIR"), "Tourist_Datensicherung", "tsbackup", stamp!, "export.sql")));

        // Removes two rows and renames the one left, so the restore has to both re-insert rows and
        // overwrite names.
        TouristEnv.Sql("DELETE FROM tsbackup.adr WHERE id > 1; UPDATE tsbackup.adr SET name = 'x'");
        await new RestoreWorker().StartRestoreAsync(backup.FilePath, CancellationToken.None);
        // The result matches only if all three rows came back, in id order, with their original
        // names.
        Assert.Equal("Müller,Weiß,Ölberg", TouristEnv.Sql("SELECT GROUP_CONCAT(name ORDER BY id) FROM tsbackup.adr"));

        // One TouristDatabase restores after its own backup left the connection open.
        var db = new TouristDatabase();
        Assert.True(db.BackupAll());
        TouristEnv.Sql("DELETE FROM tsbackup.adr");
        Assert.True(db.Restore(backup.FilePath));
        Assert.Equal(3L, TouristEnv.Sql("SELECT COUNT(*) FROM tsbackup.adr"));
    }

    [Fact]
    public async Task Restore_reports_a_failure_and_on_cancel_lets_the_running_import_finish()
    {
        TouristEnv.Ini();
        TouristEnv.Sql("DROP DATABASE IF EXISTS tsrestore; CREATE DATABASE tsrestore; CREATE TABLE tsrestore.adr (id INT PRIMARY KEY);");
        var file = Path.Combine(TouristEnv.TempDir(), "export.sql");
        var worker = new RestoreWorker();
        var messages = new ConcurrentQueue<string>();
        worker.ProgressUpdated += (_, e) => messages.Enqueue(e.Message);

        // Invalid SQL makes the import fail. The worker then reports a fixed text that points to
        // the log instead of the server's error.
        File.WriteAllText(file, "DAS IST KEIN SQL;");
        await worker.StartRestoreAsync(file, CancellationToken.None);
        Assert.Equal("Wiederherstellung fehlgeschlagen: Details stehen im Protokoll.", messages.Last());

        // The token cancels after 500 ms, during the 2 s sleep. The worker still reports the
        // cancellation, but the INSERT after the sleep runs, leaving one row.
        File.WriteAllText(file, "DO SLEEP(2);\nINSERT INTO tsrestore.adr VALUES (1);\n");
        await worker.StartRestoreAsync(file, new CancellationTokenSource(500).Token);
        Assert.Contains("Aufgabe Abgebrochen", messages);
        Assert.Equal(1L, TouristEnv.Sql("SELECT COUNT(*) FROM tsrestore.adr"));
    }

    /// <summary>
    /// Each case breaks one setting: port "1" reaches no server, an empty UNC_Server leaves the
    /// share settings incomplete, and a wrong password makes the share login fail.
    /// </summary>
    [Theory]
    [InlineData("EES/PORT", "1", "Keine Verbindung zur Datenbank.")]
    [InlineData("Backup/UNC_Server", "", "Die Einstellungen für den SMB-Sicherungsordner sind unvollständig.")]
    [InlineData("Backup/UNC_Password", "wrong", "Die Verbindung zum SMB-Sicherungsordner ist fehlgeschlagen.")]
    public async Task Backup_reports_what_failed(string key, string value, string expected)
    {
        var ini = TouristEnv.Ini(("Backup/Laufwerk", TouristEnv.TempDir()), ("Backup/USE_UNC", true), ("Backup/UNC_Server", "127.0.0.1"),
            ("Backup/UNC_ShareName", TouristEnv.Env("TS_SMB_SHARE")), ("Backup/UNC_Username", TouristEnv.Env("TS_SMB_USER")));
        // Splits "Section/Key". Passwords are encrypted like stored ones. StartsWith allows
        // details after the expected text.
        ini.Write(key.Split('/')[0], key.Split('/')[1], key.EndsWith("Password") ? AppHelpers.Crypt(value) : value);

        var worker = new BackupWorker();
        var messages = new ConcurrentQueue<string>();
        worker.ProgressUpdated += (_, e) => messages.Enqueue(e.Message);
        await worker.StartBackupAsync(CancellationToken.None);
        Assert.StartsWith("Sicherung fehlgeschlagen: " + expected, messages.Last());
    }

    [Fact]
    public async Task HealthCheck_counts_missing_tables_and_repairs_a_damaged_one()
    {
        TouristEnv.Ini();
        // art uses MyISAM so that its data file can be damaged on disk. FLUSH TABLES closes open
        // tables so the server reads the files again. The shop database also has an adr table but
        // must never be checked.
        TouristEnv.Sql("DROP DATABASE IF EXISTS touristhealth; CREATE DATABASE touristhealth;" +
            "CREATE TABLE touristhealth.adr (id INT PRIMARY KEY) ENGINE=InnoDB; CREATE TABLE touristhealth.art (id INT PRIMARY KEY, t VARCHAR(9)) ENGINE=MyISAM;" +
            "INSERT INTO touristhealth.art VALUES (1,'a'),(2,'b'); DROP DATABASE IF EXISTS shop; CREATE DATABASE shop; CREATE TABLE shop.adr (id INT); FLUSH TABLES;");
        // Bytes behind the last record: CHECK TABLE reports the data file as corrupt.
        File.AppendAllText(Path.Combine((string)TouristEnv.Sql("SELECT @@datadir")!, "touristhealth", "art.MYD"), "damaged-bytes");

        var worker = new HealthCheckWorker();
        var messages = new ConcurrentQueue<string>();
        worker.ProgressUpdated += (_, e) => messages.Enqueue(e.Message);
        await worker.StartHealthAsync(CancellationToken.None);

        Assert.Contains("Die Tabelle touristhealth.adr ist in Ordnung.", messages);
        Assert.Contains("Die Tabelle touristhealth.art wurde repariert.", messages);
        Assert.Contains("Die Tabelle touristhealth.kar existiert nicht.", messages);
        // With only adr and art created, 42 tables the worker looks for in touristhealth are
        // reported missing, kar among them.
        Assert.Equal(42, messages.Count(m => m.StartsWith("Die Tabelle touristhealth.") && m.EndsWith("existiert nicht.")));
        Assert.DoesNotContain(messages, m => m.Contains("shop."));
        // The summary must count at least one repair and zero errors.
        Assert.Matches(@"^Integritätsprüfung abgeschlossen: \d+ Datenbanken, \d+ Tabellen, [1-9]\d* repariert, \d+ fehlen, 0 Fehler\.$", messages.Last());
    }

    [Fact]
    public async Task CheckConnection_tries_the_passwords_in_turn()
    {
        TouristEnv.Ini();
        // ACCESS_DENIED_ERRORS is read before and after the check. A rise of exactly 3 means three
        // passwords were rejected before the one that connected, assuming no other logins in
        // between.
        var denied = Convert.ToInt32(TouristEnv.Sql("SELECT VARIABLE_VALUE FROM information_schema.GLOBAL_STATUS WHERE VARIABLE_NAME = 'ACCESS_DENIED_ERRORS'"));
        Assert.True(new TouristDatabase().CheckConnection());
        Assert.Equal(denied + 3, Convert.ToInt32(TouristEnv.Sql("SELECT VARIABLE_VALUE FROM information_schema.GLOBAL_STATUS WHERE VARIABLE_NAME = 'ACCESS_DENIED_ERRORS'")));

        // Nothing answers on port "1", so both CheckConnection and the health check fail. The
        // failure message has no trailing period.
        TouristEnv.Ini(("EES/PORT", "1"));
        Assert.False(new TouristDatabase().CheckConnection());
        var worker = new HealthCheckWorker();
        var messages = new ConcurrentQueue<string>();
        worker.ProgressUpdated += (_, e) => messages.Enqueue(e.Message);
        await worker.StartHealthAsync(CancellationToken.None);
        Assert.Equal("Integritätsprüfung fehlgeschlagen: Keine Verbindung zur Datenbank", messages.Last());
    }
}
