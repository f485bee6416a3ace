/*
 * Runs TouristDatabase.Restore on a worker thread and forwards its progress events. It polls every
 * 100 ms until the Running flag is clear and the task has completed. Cancellation and failure are
 * reported as progress messages rather than thrown, and failures are logged.
 */
using TOURISTServiceUI.DataBase;
using Serilog;

namespace TOURISTServiceUI.Services;

public class RestoreWorker
{
    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    public async Task StartRestoreAsync(string filename, CancellationToken cancellationToken)
    {
        var db = new TouristDatabase();
        // Starts as an already finished task so the finally block can await it even if Task.Run
        // never started.
        Task<bool> restoreTask = Task.FromResult(true);

        try
        {
            db.ProgressUpdated += (_, e) => ProgressUpdated?.Invoke(this, e);

            restoreTask = Task.Run(() => db.Restore(filename), cancellationToken);

            while (db.Running || !restoreTask.IsCompleted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    ProgressUpdated?.Invoke(this, new ProgressEventArgs
                    {
                        Value = db.Progress,
                        Message = "Aufgabe Abgebrochen"
                    });
                    // Restore itself gets no token, so it keeps running; the finally block still
                    // waits for it before closing the connection.
                    return;
                }

                // Cancelling during the delay throws OperationCanceledException, which reports
                // progress 0 instead of db.Progress.
                await Task.Delay(100, cancellationToken);
            }

            if (!await restoreTask)
            {
                // A false result is turned into an exception so the catch below logs it and shows
                // the failure message.
                throw new InvalidOperationException("Details stehen im Protokoll.");
            }
        }
        catch (OperationCanceledException)
        {
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                Message = "Aufgabe Abgebrochen"
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Die Wiederherstellung ist fehlgeschlagen.");
            ProgressUpdated?.Invoke(this, new ProgressEventArgs
            {
                Value = 0,
                Message = $"Wiederherstellung fehlgeschlagen: {ex.Message}"
            });
        }
        finally
        {
            // Die Verbindung erst schließen, wenn die Wiederherstellung nicht mehr läuft.
            await Task.WhenAny(restoreTask);
            // WhenAny does not rethrow a faulted restore, so the finally block cannot throw and
            // always reaches the close.
            db.CloseConnection();
        }
    }
}
