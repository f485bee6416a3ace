/*
 * Runs the database backup on a thread-pool thread and reports it through ProgressUpdated. It
 * first sends a start event at 0, then forwards the database's own progress events, then sends one
 * final event with IsRunning false for success, cancellation or failure. The connection is closed
 * in the finally block whatever the outcome.
 */
using TOURISTServiceUI.DataBase;
using Serilog;

namespace TOURISTServiceUI.Services;

/// <summary>
/// Wrappert den synchronen Hintergrundablauf der bestehenden Datenbankklasse.
/// </summary>
public class BackupWorker
{
    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    public async Task StartBackupAsync(CancellationToken cancellationToken)
    {
        var db = new TouristDatabase();

        try
        {
            ProgressUpdated?.Invoke(this, new ProgressEventArgs { Value = 0, IsRunning = true });

            // Forwarded events are re-raised with this worker as sender, which MainViewModel
            // relies on when it decides whether to reload the backup list.
            db.ProgressUpdated += (_, e) => ProgressUpdated?.Invoke(this, e);

            // The token only stops the task from starting, since BackupAll never receives it. A
            // cancel during the run lets the backup finish, which is why the final message checks
            // IsCancellationRequested.
            var success = await Task.Run(db.BackupAll, cancellationToken).ConfigureAwait(false);

            // A false result is turned into an exception so it reaches the generic catch and is
            // reported as a failure with Value 0.
            if (!success)
            {
                throw new InvalidOperationException("Keine Verbindung zur Datenbank.");
            }

            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 100,
                IsRunning = false,
                Message = cancellationToken.IsCancellationRequested
                    ? "Abbruch angefordert; die laufende Sicherung wurde abgeschlossen."
                    : "Aufgabe Abgeschlossen"
            });
        }
        catch (OperationCanceledException)
        {
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                Message = "Aufgabe Abgebrochen",
                IsRunning = false
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Die Sicherung ist fehlgeschlagen.");
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                IsRunning = false,
                Message = $"Sicherung fehlgeschlagen: {ex.Message}"
            });
        }
        finally
        {
            db.CloseConnection();
        }
    }
}
