using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TOURISTServiceUI.Services;

namespace TOURISTServiceUI.DataBase;

/// <summary>
/// Prüft und repariert alle Tabellen in den bekannten TourIST- und TouristPRO-Datenbanken.
/// </summary>
public class MySqlTableChecker
{
    /// <summary>
    /// MySQL- und MariaDB-Systemdatenbanken werden nicht geprüft.
    /// </summary>
    private static readonly HashSet<string> SystemDatabases = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema",
        "performance_schema",
        "mysql",
        "test",
        "sys"
    };

    /// <summary>
    /// TouristPRO verwendet bis zur Mandanten-ID 4 einen separaten Tabellensatz.
    /// </summary>
    private static readonly HashSet<string> TouristProDatabases = new(StringComparer.OrdinalIgnoreCase)
    {
        "touristpro1",
        "touristpro2",
        "touristpro3",
        "touristpro4"
    };

    /// <summary>
    /// Enthält die Tabellen des TouristPRO-Datenbanktyps.
    /// </summary>
    private static readonly string[] TouristProTables =
    [
        "adp", "adr", "art", "atu", "bel", "blz", "buc", "c24", "cdk", "cod", "cpr", "cte", "dok",
        "jah", "kas", "kat", "key", "kfz", "kon", "obj", "plz", "pro", "rec", "rkv", "sai", "spr",
        "std", "tel", "ter", "tex", "tsc", "tse", "usr", "var", "zei"
    ];

    /// <summary>
    /// Enthält die Tabellen des TourIST- und TouristProGemeinden-Datenbanktyps.
    /// </summary>
    private static readonly string[] DefaultTables =
    [
        "adp", "adr", "art", "awps_forms", "awps_settings", "blz", "campfindo", "campinginfo",
        "campingstrom", "campnerd", "categories", "cca", "cpr", "email", "globalsettings",
        "iiqcheck", "invoicing", "kar", "kas", "kfz", "kon", "lif", "offers", "online",
        "perdevicesettings", "pla", "plz", "printersettings", "pro", "rab", "rec", "resavio",
        "rkv", "spr", "std", "ter", "tex", "tsc", "tse", "usr", "var", "vor", "zah", "zei"
    ];

    /// <summary>
    /// Stellt bestehende und bereits geprüfte MySQL-Verbindung zur Verfügung.
    /// </summary>
    private readonly DbConnection _connection;

    /// <summary>
    /// Initialisiert den MariaDB-Tabellenprüfer mit einer Datenbankverbindung.
    /// </summary>
    /// <param name="connection">Die für Tabellenprüfung und Reparatur zu verwendende MySQL-Verbindung.</param>
    /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn <paramref name="connection"/> null ist.</exception>
    public MySqlTableChecker(DbConnection connection)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>
    /// Wird ausgelöst, wenn die Tabellenprüfung neuen Fortschritt für eine Anzeige meldet.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    /// <summary>
    /// Prüft und repariert alle Tabellen in allen bekannten TourIST- und TouristPRO-Datenbanken.
    /// </summary>
    /// <param name="cancellationToken">Token zum Abbrechen der Prüfung.</param>
    /// <returns>Die Zusammenfassung der Prüfung und Reparatur.</returns>
    public async Task<TableCheckResult> CheckAndRepairTablesAsync(CancellationToken cancellationToken)
    {
        // The connection is opened here only if it was not already open on entry, and only then
        // closed in finally. A connection the caller already opened stays open.
        bool openedConnection = _connection.State != System.Data.ConnectionState.Open;

        try
        {
            if (openedConnection)
            {
                await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // System databases are removed first. Then only names starting with "tourist"
            // (case-insensitive) remain, e.g. "TouristPro2" is kept and "shop" is dropped.
            string[] databases = (await ReadDatabasesAsync(cancellationToken).ConfigureAwait(false))
                .Where(database => !SystemDatabases.Contains(database))
                // Nur TourIST-Datenbanken (tourist, touristpro1 ...) prüfen; fremde Datenbanken bleiben unberührt.
                .Where(database => database.StartsWith("tourist", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            var result = new TableCheckResult();
            // The total is computed up front so progress can be a percentage. For example,
            // touristpro1 (35 tables) plus tourist (44 tables) gives 79.
            int totalTables = databases.Sum(database => GetTables(database).Length);
            int completedTables = 0;

            foreach (string database in databases)
            {
                cancellationToken.ThrowIfCancellationRequested();

                result.DatabasesChecked++;

                foreach (string table in GetTables(database))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    result.TablesChecked++;
                    string status;

                    try
                    {
                        // CHECK TABLE on an absent table reports an error row instead of throwing,
                        // so missing tables are detected from the message text.
                        List<TableCheckMessage> checkResult = await ReadTableResultAsync(
                            $"CHECK TABLE {QuoteIdentifier(database)}.{QuoteIdentifier(table)}",
                            cancellationToken).ConfigureAwait(false);

                        // The missing test runs before the success test. A missing table is
                        // counted only as missing and is never repaired or counted as failed.
                        if (IsMissing(checkResult))
                        {
                            result.MissingTables++;
                            status = $"Die Tabelle {database}.{table} existiert nicht.";
                            Serilog.Log.Information(status);
                        }
                        else if (IsSuccessful(checkResult))
                        {
                            status = $"Die Tabelle {database}.{table} ist in Ordnung.";
                        }
                        else
                        {
                            // REPAIR runs only when CHECK reported neither a missing table nor
                            // all-OK. Its rows replace the check rows, so a failure message lists
                            // the repair output.
                            checkResult = await ReadTableResultAsync(
                                $"REPAIR TABLE {QuoteIdentifier(database)}.{QuoteIdentifier(table)}",
                                cancellationToken).ConfigureAwait(false);

                            if (IsSuccessful(checkResult))
                            {
                                result.RepairedTables++;
                                status = $"Die Tabelle {database}.{table} wurde repariert.";
                                Serilog.Log.Information(status);
                            }
                            else
                            {
                                result.FailedTables++;
                                string repairStatus = string.Join("; ", checkResult.Select(message => message.Text));
                                status = $"Die Tabelle {database}.{table} konnte nicht repariert werden: {repairStatus}";
                                Serilog.Log.Warning(
                                    "Die Tabelle {Database}.{Table} konnte nicht repariert werden: {Status}",
                                    database,
                                    table,
                                    repairStatus);
                            }
                        }
                    }
                    catch (DbException exception) when (cancellationToken.IsCancellationRequested)
                    {
                        // An SQL error raised after cancellation surfaces as a cancel rather than
                        // being counted as a failed table.
                        throw new OperationCanceledException("Die Tabellenprüfung wurde abgebrochen.", exception, cancellationToken);
                    }
                    catch (DbException exception)
                    {
                        // Any other SQL error counts the table as failed, and the loop continues
                        // with the next table.
                        result.FailedTables++;
                        status = $"SQL-Fehler bei {database}.{table}: {exception.Message}";
                        Serilog.Log.Error(exception, "SQL-Fehler bei {Database}.{Table}", database, table);
                    }

                    // Progress is reported after every table, including failed and missing ones.
                    // For example, 40 of 79 gives about 50.6.
                    completedTables++;
                    ProgressUpdated?.Invoke(
                        this,
                        new ProgressEventArgs
                        {
                            Value = totalTables == 0 ? 100 : (double)completedTables / totalTables * 100,
                            Message = status,
                            IsRunning = true
                        });

                }
            }

            return result;
        }
        finally
        {
            // This also runs on exceptions and cancellation, so a connection opened here is not
            // left open.
            if (openedConnection && _connection.State != System.Data.ConnectionState.Closed)
            {
                await _connection.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Liest alle im verbundenen Server vorhandenen Datenbanknamen ein.
    /// </summary>
    /// <param name="cancellationToken">Token zum Abbrechen des Lesevorgangs.</param>
    /// <returns>Die eingelesenen Datenbanknamen.</returns>
    private async Task<List<string>> ReadDatabasesAsync(CancellationToken cancellationToken)
    {
        var databases = new List<string>();

        await using var command = _connection.CreateCommand();
        command.CommandText = "SHOW DATABASES";

        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            databases.Add(reader.GetString(0));
        }

        return databases;
    }

    /// <summary>
    /// Liest die von MySQL oder MariaDB für CHECK oder REPAIR TABLE gemeldeten Ergebnisse ein.
    /// </summary>
    /// <param name="query">Der auszuführende Tabellen-SQL-Befehl.</param>
    /// <param name="cancellationToken">Token zum Abbrechen des Lesevorgangs.</param>
    /// <returns>Die Ergebniszeilen des Datenbankbefehls.</returns>
    private async Task<List<TableCheckMessage>> ReadTableResultAsync(string query, CancellationToken cancellationToken)
    {
        var messages = new List<TableCheckMessage>();

        await using var command = _connection.CreateCommand();
        command.CommandText = query;

        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // CHECK and REPAIR TABLE return the columns Table, Op, Msg_type, Msg_text, so indexes
            // 2 and 3 are type and text. NULL becomes empty so later comparisons never see null.
            var type = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            var text = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
            messages.Add(new TableCheckMessage(type, text));
        }

        return messages;
    }

    /// <summary>
    /// Gibt die zu prüfenden Tabellen für einen bekannten TourIST- oder TouristPRO-Datenbanktyp zurück.
    /// </summary>
    /// <param name="database">Der Datenbankname.</param>
    /// <returns>Der für die Datenbank bekannte Tabellensatz.</returns>
    private static string[] GetTables(string database)
    {
        // Only the exact names touristpro1 to touristpro4 (case-insensitive) get the PRO set.
        // Every other database, including a touristpro5, gets the default set.
        return TouristProDatabases.Contains(database) ? TouristProTables : DefaultTables;
    }

    /// <summary>
    /// Erstellt einen expliziten Namen mit Backticks für Datenbank und Tabelle.
    /// </summary>
    /// <param name="identifier">Der Datenbank- oder Tabellenname.</param>
    /// <returns>Der gequotete Bezeichner.</returns>
    private static string QuoteIdentifier(string identifier)
    {
        // Backticks inside the name are doubled so it stays one identifier, e.g. a`b becomes
        // `a``b`.
        return $"`{identifier.Replace("`", "``", StringComparison.Ordinal)}`";
    }

    /// <summary>
    /// Erkennt, ob eine geprüfte Tabelle in der bekannten Datenbank fehlt.
    /// </summary>
    /// <param name="messages">Die Ergebniszeilen von CHECK TABLE.</param>
    /// <returns>True, wenn MariaDB meldet, dass die Tabelle nicht existiert.</returns>
    private static bool IsMissing(IEnumerable<TableCheckMessage> messages)
    {
        // Both phrasings are matched because the test relies on the message text, not on an error
        // code.
        return messages.Any(message =>
            message.Text.Contains("doesn't exist", StringComparison.OrdinalIgnoreCase) ||
            message.Text.Contains("does not exist", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Erkennt, ob CHECK oder REPAIR TABLE den Zustand OK melden.
    /// </summary>
    /// <param name="messages">Die Ergebniszeilen des Datenbankbefehls.</param>
    /// <returns>True bei OK und ohne eine Fehlermeldung.</returns>
    private static bool IsSuccessful(IReadOnlyCollection<TableCheckMessage> messages)
    {
        // Success needs at least one status row, every status row equal to OK, and no error row at
        // all. An empty result is not a success and leads to a repair attempt. Rows of any other
        // type, such as warnings, do not block success.
        TableCheckMessage[] statusMessages = messages
            .Where(message => string.Equals(message.Type, "status", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return statusMessages.Length > 0 &&
               statusMessages.All(message => string.Equals(message.Text, "OK", StringComparison.OrdinalIgnoreCase)) &&
               !messages.Any(message => string.Equals(message.Type, "error", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stellt eine von CHECK oder REPAIR TABLE gelesene Ergebniszeile dar.
    /// </summary>
    /// <param name="Type">Der Ergebnistyp von MySQL oder MariaDB.</param>
    /// <param name="Text">Die von MySQL oder MariaDB gemeldete Statusmeldung.</param>
    private sealed record TableCheckMessage(string Type, string Text);
}

/// <summary>
/// Enthält die Zusammenfassung einer Tabellenprüfung in allen TourIST-Datenbanken.
/// </summary>
public sealed class TableCheckResult
{
    /// <summary>
    /// Enthält die Anzahl geprüfter TourIST-Datenbanken.
    /// </summary>
    public int DatabasesChecked { get; internal set; }

    /// <summary>
    /// Enthält die Anzahl geprüfter Tabellen.
    /// </summary>
    public int TablesChecked { get; internal set; }

    /// <summary>
    /// Enthält die Anzahl automatisch reparierter Tabellen.
    /// </summary>
    public int RepairedTables { get; internal set; }

    /// <summary>
    /// Enthält die Anzahl fehlender Tabellen.
    /// </summary>
    public int MissingTables { get; internal set; }

    /// <summary>
    /// Enthält die Anzahl Tabellen, bei denen ein Prüf- oder Reparaturfehler auftrat.
    /// </summary>
    public int FailedTables { get; internal set; }
}
