namespace TeldaZo;

/// <summary>
/// Represents the outcome of a power command.
/// </summary>
public sealed class SetPowerResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed set-power result.
    /// </summary>
    public SetPowerResult()
    {
    }

    private SetPowerResult(Error? error)
        : base(error)
    {
    }

    internal static SetPowerResult Success()
    {
        return new SetPowerResult(error: null);
    }

    internal static SetPowerResult Failure(Error error)
    {
        return new SetPowerResult(error);
    }
}
