/*
 * Carries one progress report: a value, whether work continues, and a message.
 */
namespace TOURISTServiceUI.Services;

public class ProgressEventArgs : EventArgs
{
    public double Value { get; init; }
    public bool IsRunning { get; init; }
    public string Message { get; init; } = string.Empty;
}
