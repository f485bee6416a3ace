namespace TeldaZo;

/// <summary>
/// Represents the outcome of a combined power and limit command.
/// </summary>
public sealed class SetPowerAndLimitResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed set-power-and-limit result.
    /// </summary>
    public SetPowerAndLimitResult()
    {
    }

    private SetPowerAndLimitResult(Error? error)
        : base(error)
    {
    }

    internal static SetPowerAndLimitResult Success()
    {
        return new SetPowerAndLimitResult(error: null);
    }

    internal static SetPowerAndLimitResult Failure(Error error)
    {
        return new SetPowerAndLimitResult(error);
    }
}
