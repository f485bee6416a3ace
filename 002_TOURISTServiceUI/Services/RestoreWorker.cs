using TOURISTServiceUI.DataBase;

namespace TOURISTServiceUI.Services;

public class RestoreWorker
{
    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    public async Task StartRestoreAsync(string filename, CancellationToken cancellationToken)
    {
        var db = new TouristDatabase();

        try
        {
            db.ProgressUpdated += (_, e) => ProgressUpdated?.Invoke(this, e);

            var backupTask = Task.Run(() => db.Restore(filename), cancellationToken);

            while (db.Running || !backupTask.IsCompleted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    ProgressUpdated?.Invoke(this, new ProgressEventArgs
                    {
                        Value = db.Progress,
                        Message = "Aufgabe Abgebrochen"
                    });
                    return;
                }

                await Task.Delay(100, cancellationToken);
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

        db.CloseConnection();
    }
}
