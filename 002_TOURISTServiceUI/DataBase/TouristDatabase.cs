using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using TOURISTServiceShared;
using TOURISTServiceUI.FileSystem;
using TOURISTServiceUI.Services;
using MySqlConnector;
using Serilog;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Path = System.IO.Path;

namespace TOURISTServiceUI.DataBase
{
    /// <summary>
    /// Main class to handle all database interactions
    /// </summary>
    public class TouristDatabase
    {
        #region Class variable(s)
        
        /// <summary>
        /// This is static, so the environment variables are read and decrypted once, when
        /// TouristDatabase is first used. A failure there surfaces as a
        /// TypeInitializationException.
        /// </summary>
        private static readonly AppHelpers AppHelper = new();

        // MySql parts
        private MySqlConnection _mySqlCon;
        private MySqlCommand _mySqlCmd;
        private MySqlBackup _myBackup;

        // Backup files
        private string _backupFilename = string.Empty;

        // Progress
        private int _currentBytes;
        private int _totalBytes;
        public double Progress = 0;

        // Current database
        private string _currentDb = null;

        // Properties
        public string ServerAddress { get; set; }
        public string ServerPort { get; set; }
        public bool Running = false;
        private bool _cancel = false;
        private string DatabaseUser { get; set; }
        private bool ConnectionPossible { get; set; }
        private string _filename;

        public event EventHandler<ProgressEventArgs> ProgressUpdated;
        // Ini from inifile
        private readonly string _backupDrive;
        private readonly bool _additionalBackups;
        private readonly string _backupPath2;
        private readonly string _backupPath3;
        private readonly bool _useUnc;
        private FileUpload UncUploader { get; } = new FileUpload();

        #endregion

        #region Constructor

        public TouristDatabase()
        {
            // Read values
            ServerAddress = AppServices.Ini?.Read("EES", "IpAdresse", "127.0.0.1");
            ServerPort    = AppServices.Ini?.Read("EES", "PORT", "3306");
            _backupDrive = AppServices.Ini?.Read("Backup", "Laufwerk", BackupFolderPermissions.GetDefaultBackupRoot());
            _backupPath2 = AppServices.Ini?.Read("Backup", "Laufwerk2", "");
            _backupPath3 = AppServices.Ini?.Read("Backup", "Laufwerk3", "");
            // Without an ini file, extra backups and the SMB upload are both off.
            _additionalBackups = AppServices.Ini?.Read<bool>("Backup", "AdditionalBackups", false) ?? false;
            DatabaseUser  = "master";
            _useUnc = AppServices.Ini?.Read<bool>("Backup", "USE_UNC", false) ?? false;
        }
        #endregion

        #region Methods

        public bool BackupAll()
        {
            Running = true;
            _cancel = false;
            _currentBytes = 0;
            _totalBytes = 0;
            // Every target folder is checked before connecting, so folder problems show up before
            // any export starts.
            var currentPath = BackupFolderPermissions.GetBackupDirectory(_backupDrive);
            BackupFolderPermissions.Check(currentPath);
            if (_additionalBackups)
            {
                foreach (var pth in new[] { _backupPath2, _backupPath3 })
                {
                    if (!string.IsNullOrWhiteSpace(pth))
                    {
                        BackupFolderPermissions.Check(BackupFolderPermissions.GetBackupDirectory(pth));
                    }
                }
            }
            // Open connection first
            _mySqlCon?.Dispose();
            // The old connection is disposed first because CheckConnection replaces _mySqlCon.
            var access = CheckConnection();
            if (!access)
                return false;
            _mySqlCmd = new MySqlCommand { Connection = _mySqlCon };
            // CheckConnection leaves _mySqlCon unopened, so it must be opened here.
            _mySqlCon?.Open();

            _myBackup = new MySqlBackup();
            _myBackup.ExportInfo.IntervalForProgressReport = 100;
            _myBackup.ExportInfo.TextEncoding = new System.Text.UTF8Encoding(false);
            _myBackup.ExportInfo.MaxSqlLength = 16384;
            // The export contains DROP and CREATE DATABASE, so importing it replaces the database
            // of the same name.
            _myBackup.ExportInfo.AddDropDatabase = true;
            _myBackup.ExportInfo.AddCreateDatabase = true;
            _myBackup.ExportInfo.AddDropTable = true;
            _myBackup.Command = _mySqlCmd;
            _myBackup.ExportProgressChanged += ProgressChanged;
            // Load databases
            _mySqlCmd.CommandText = "show databases;";
            var adapter = new MySqlDataAdapter(_mySqlCmd);
            var dt = new DataTable();
            adapter.Fill(dt);
            foreach (DataRow myRow in dt.Rows)
            {
                var currentDbName = myRow[0]?.ToString() ?? "";
                // This is set before the system-database test so progress messages name the
                // database being exported.
                _currentDb = currentDbName;
                // Skip system databases
                if (!SystemDatabases.Contains(currentDbName))
                {
                    // The layout is <backup dir>/<db>/<yyyyMMddHHmmssff>/export.sql.
                    // BackUpFileSystem.LoadFiles only lists files in exactly this three-level
                    // shape.
                    var newPath = Path.Combine(currentPath, currentDbName, CurrentDateTime());
                    BackupFolderPermissions.Check(newPath);
                    // USE selects the database to export. Backticks in the name are doubled so it
                    // stays one identifier.
                    _mySqlCmd.CommandText = $"use `{currentDbName.Replace("`", "``")}`;";
                    _mySqlCmd.ExecuteNonQuery();
                    _backupFilename = Path.Combine(newPath, "export") + ".sql";
                    _myBackup.ExportToFile(_backupFilename);
                    if (_additionalBackups)
                    {
                        string path = "";
                        // i = 1 and i = 2 map to Laufwerk2 and Laufwerk3. An empty path is skipped
                        // inside CopyToAdditionalBackup.
                        for (var i = 1; i < 3; i++)
                        {
                            switch (i)
                            {
                                case 1: path = _backupPath2 ?? string.Empty; break;
                                case 2: path = _backupPath3 ?? string.Empty; break;
                            }
                            CopyToAdditionalBackup(currentDbName, path);
                        }
                    }

                    // Settings, connection and login are repeated for every database. Any failure
                    // throws and aborts the databases not yet exported.
                    if (_useUnc)
                    {
                        if (!UncUploader.LoadSettings())
                        {
                            throw new IOException("Die Einstellungen für den SMB-Sicherungsordner sind unvollständig.");
                        }

                        if (!UncUploader.Connect() || !UncUploader.Login())
                        {
                            throw new IOException("Die Verbindung zum SMB-Sicherungsordner ist fehlgeschlagen. Details stehen im Protokoll.");
                        }

                        // The parent folder name is the timestamp folder, so the upload keeps the
                        // same db/timestamp grouping.
                        var datumBackup = Directory.GetParent(_backupFilename)?.Name;
                        if (datumBackup is null || !UncUploader.Upload(_backupFilename, currentDbName, datumBackup))
                        {
                            throw new IOException("Die Sicherung im SMB-Sicherungsordner ist fehlgeschlagen. Details stehen im Protokoll.");
                        }
                    }
                }
            }
            _myBackup.StopAllProcess();
            Running = false;
            return true;
        }

        private void ProgressChanged(object sender, ExportProgressArgs e)
        {
            // Cancel takes effect only at the next progress report.
            if (_cancel)
                _myBackup?.StopAllProcess();
            // In this handler these fields hold row counts, not bytes.
            _totalBytes = (int)e.TotalRowsInAllTables;
            _currentBytes = (int)e.CurrentRowIndexInAllTables;
            double complete = 0;
            if (_totalBytes != 0)
                complete = ((double)_currentBytes / _totalBytes) * 100;
            // Progress is truncated to a whole percent while the event carries the fraction, e.g.
            // 1 of 3 rows gives Progress 33 and Value 33.33.
            Progress = (int)complete;
            ProgressUpdated?.Invoke(this, new ProgressEventArgs { Value = complete, Message = "Sichere: " + _currentDb, IsRunning = Running });
        }

        public bool Restore(string fileName)
        {
            _filename = fileName;
            _cancel = false;
            _currentBytes = 0;
            _totalBytes = 0;
            // Connection setzen
            _mySqlCon?.Dispose();
            var access = CheckConnection();
            if (!access)
            {
                Log.Error("Keine Verbindung zur Datenbank");
                return false;
            }

            _mySqlCmd = new MySqlCommand { Connection = _mySqlCon };
            _mySqlCon?.Open();

            _myBackup = new MySqlBackup();
            _myBackup.ImportInfo.IntervalForProgressReport = 100;
            _myBackup.ImportInfo.TextEncoding = new System.Text.UTF8Encoding(false);
            _myBackup.Command = _mySqlCmd;
            _myBackup.ImportProgressChanged += RestoreProgressChanged;

            // Import starten
            try
            {
                // An error kept in LastError is rethrown so it is logged and returns false just
                // like a thrown one.
                _myBackup.ImportFromFile(_filename);
                if (_myBackup.LastError != null)
                    throw _myBackup.LastError;
                Log.Information("Wiederherstellung abgeschlossen");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Fehler beim Import!" + "\r\n" + ex.Message);
                return false;
            }
        }

        private void RestoreProgressChanged(object sender, ImportProgressArgs e)
        {
            if (_cancel)
                _myBackup?.StopAllProcess();
            // For a restore, the counts are bytes of the import file.
            _totalBytes = (int)e.TotalBytes;
            _currentBytes = (int)e.CurrentBytes;
            double complete = 0;
            if (_totalBytes != 0)
                complete = ((double)_currentBytes / _totalBytes) * 100;
            Progress = (int)complete;
            ProgressUpdated?.Invoke(this, new ProgressEventArgs { Value = complete, Message = "Wiederherstellung: " + _currentDb });
        }

        /// <summary>
        /// Checks all knowns database passwords
        /// </summary>
        /// <returns></returns>
        public bool CheckConnection()
        {
            // The passwords are tried in the order Alpha, Beta, Gamma, Delta, and the first that
            // connects wins. Each failed attempt can wait up to the 3-second connect timeout, so
            // four failures take about 12 seconds.
            var dbPasswords = new[] { AppHelper.Alpha ?? string.Empty, AppHelper.Beta ?? string.Empty, AppHelper.Gamma ?? string.Empty, AppHelper.Delta ?? string.Empty };
            foreach (var pwd in dbPasswords)
            {
                ConnectionPossible = checkDB_Conn(pwd);
                if (ConnectionPossible)
                    break;
            }
            return ConnectionPossible;
        }

        public async Task<TableCheckResult> CheckAndRepairTablesAsync(CancellationToken cancellationToken)
        {
            // Any connection left from a backup or restore is dropped. The checker receives an
            // already-open connection and therefore leaves closing it to the finally below.
            CloseConnection();
            _mySqlCon = null;

            if (!await OpenConfiguredConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Keine Verbindung zur Datenbank");
            }

            try
            {
                var tableChecker = new MySqlTableChecker(_mySqlCon);
                // The checker's progress is re-raised with this object as sender.
                tableChecker.ProgressUpdated += (_, e) => ProgressUpdated?.Invoke(this, e);
                return await tableChecker.CheckAndRepairTablesAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection();
                _mySqlCon = null;
                _mySqlCmd = null;
            }
        }

        private async Task<bool> OpenConfiguredConnectionAsync(CancellationToken cancellationToken)
        {
            var passwords = new[]
            {
                AppHelper.Alpha ?? string.Empty,
                AppHelper.Beta ?? string.Empty,
                AppHelper.Gamma ?? string.Empty,
                AppHelper.Delta ?? string.Empty
            };

            foreach (var password in passwords)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var connection = new MySqlConnection(BuildConnectionString(password));
                try
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    _mySqlCon = connection;
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops trying the remaining passwords.
                    await connection.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                catch (ArgumentException)
                {
                    // Invalid settings or a refused login fall through to the next password, and
                    // the connection is disposed below.
                    Log.Warning("MySQL connection settings are invalid for {Server}", ServerAddress);
                }
                catch (MySqlException ex)
                {
                    Log.Warning("MySQL connection attempt to {Server} failed with error {ErrorNumber} (SQL state {SqlState})",
                        ServerAddress,
                        ex.Number,
                        ex.SqlState);
                }
                catch (Exception ex)
                {
                    // Other exceptions are rethrown with their original stack trace after
                    // disposal.
                    await connection.DisposeAsync().ConfigureAwait(false);
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }

                await connection.DisposeAsync().ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Check current passwords
        /// </summary>
        private bool checkDB_Conn(string passwd)
        {
            var connectionString = BuildConnectionString(passwd);

            // The port is parsed here only for the log messages. BuildConnectionString parses it
            // again for the connection.
            if (!uint.TryParse(ServerPort, out var port))
            {
                port = 3306;
            }
            else if (port == 0)
            {
                port = 3306;
            }

            var result = false;
            MySqlConnection testConnection = null;
            try
            {
                testConnection = new MySqlConnection(connectionString);
                testConnection.Open();
                result = true;
            }
            catch (ArgumentException)
            {
                Log.Warning("MySQL connection settings are invalid for {Server}:{Port}", ServerAddress, port);
            }
            catch (MySqlException ex)
            {
                Log.Warning("MySQL connection attempt to {Server}:{Port} failed with error {ErrorNumber} (SQL state {SqlState})", ServerAddress, port, ex.Number, ex.SqlState);
            }
            finally
            {
                if (testConnection is { State: ConnectionState.Open })
                {
                    testConnection.Close();
                }
            }

            // _mySqlCon is replaced with an unopened connection whether or not the test succeeded.
            // After CheckConnection it holds the first working password, or the last one tried if
            // none worked.
            _mySqlCon = new MySqlConnection(connectionString);
            return result;
        }

        private string BuildConnectionString(string password)
        {
            // An unparsable or zero port falls back to 3306, e.g. "abc" gives 3306 and "3307"
            // gives 3307.
            if (!uint.TryParse(ServerPort, out var port))
            {
                port = 3306;
            }
            else if (port == 0)
            {
                port = 3306;
            }

            // The connection starts in the "tourist" database. AllowZeroDateTime lets zero dates
            // be read. ConnectionTimeout is in seconds.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = ServerAddress,
                Port = port,
                UserID = DatabaseUser,
                Password = password,
                Database = "tourist",
                AllowZeroDateTime = true,
                ConnectionTimeout = 3,
                SslMode = MySqlSslMode.Preferred,
                CharacterSet = "latin1_swedish_ci"
            };

            return builder.ConnectionString;
        }

        public void CloseConnection()
        {
            _mySqlCon?.Close();
            _mySqlCon?.Dispose();
            _mySqlCmd?.Dispose();
        }

        private static string CurrentDateTime()
        {
            // These are 16 digits, ending in hundredths of a second. The format must match the one
            // parsed in BackUpFileSystem.LoadFiles. The names also sort chronologically as plain
            // strings.
            return DateTime.Now.ToString("yyyyMMddHHmmssff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This set uses the default case-sensitive comparer, so only these exact spellings are
        /// skipped.
        /// </summary>
        private static readonly HashSet<string> SystemDatabases = new()
        {
            "sys",
            "performance_schema",
            "mysql",
            "information_schema",
            "test"
        };

        private void CopyToAdditionalBackup(string dbname, string currPath)
        {
            if (string.IsNullOrWhiteSpace(currPath))
            {
                return;
            }
            // A new timestamp is taken here, so it can differ from the primary folder's. File.Copy
            // does not overwrite and throws if export.sql already exists there.
            var newPath = Path.Combine(currPath, "Tourist_Datensicherung", dbname, CurrentDateTime());
            BackupFolderPermissions.Check(newPath);
            File.Copy(_backupFilename, Path.Combine(newPath, "export.sql"));
        }
        #endregion

    }
}
