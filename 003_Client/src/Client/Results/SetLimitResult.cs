namespace TeldaZo;

/// <summary>
/// Represents the outcome of a limit command.
/// </summary>
public sealed class SetLimitResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed set-limit result.
    /// </summary>
    public SetLimitResult()
    {
    }

    private SetLimitResult(Error? error)
        : base(error)
    {
    }

    internal static SetLimitResult Success()
    {
        return new SetLimitResult(error: null);
    }

    internal static SetLimitResult Failure(Error error)
    {
        return new SetLimitResult(error);
    }
}
