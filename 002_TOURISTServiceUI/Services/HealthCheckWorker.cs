/*
 * Runs the table check-and-repair pass asynchronously and reports it through ProgressUpdated. It
 * sends a start event at 0, re-raises the database's progress events with this worker as sender,
 * and ends with an IsRunning false event carrying a summary, a cancel notice or the error text.
 * Any missing or failed tables make the summary a warning in the log; otherwise it is logged as
 * information.
 */
using TOURISTServiceUI.DataBase;
using Serilog;

namespace TOURISTServiceUI.Services;

/// <summary>
/// Startet die Integritätsprüfung im Hintergrund.
/// </summary>
public class HealthCheckWorker
{
    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    public async Task StartHealthAsync(CancellationToken cancellationToken)
    {
        ProgressUpdated?.Invoke(this, new ProgressEventArgs
        {
            Value = 0,
            Message = "Integritätsprüfung wird gestartet...",
            IsRunning = true
        });

        try
        {
            var db = new TouristDatabase();
            db.ProgressUpdated += (_, e) => ProgressUpdated?.Invoke(this, e);

            // Unlike the backup, the token is passed into the check itself, so cancellation can
            // stop it midway. The resulting OperationCanceledException lands in the catch below.
            var result = await db.CheckAndRepairTablesAsync(cancellationToken).ConfigureAwait(false);
            var message = $"Integritätsprüfung abgeschlossen: {result.DatabasesChecked} Datenbanken, {result.TablesChecked} Tabellen, {result.RepairedTables} repariert, {result.MissingTables} fehlen, {result.FailedTables} Fehler.";

            // For example, 3 tables checked with 0 failed and 1 missing is logged as a warning,
            // but the final event still reports Value 100.
            if (result.FailedTables > 0 || result.MissingTables > 0)
            {
                Log.Warning("{Message}", message);
            }
            else
            {
                Log.Information("{Message}", message);
            }

            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 100,
                Message = message,
                IsRunning = false
            });
        }
        catch (OperationCanceledException)
        {
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                Message = "Integritätsprüfung abgebrochen.",
                IsRunning = false
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Die Integritätsprüfung ist fehlgeschlagen.");
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                Message = $"Integritätsprüfung fehlgeschlagen: {ex.Message}",
                IsRunning = false
            });
        }
    }
}
