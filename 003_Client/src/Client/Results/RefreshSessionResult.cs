namespace TeldaZo;

/// <summary>
/// Represents the outcome of a session refresh operation.
/// </summary>
public sealed class RefreshSessionResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed refresh result.
    /// </summary>
    public RefreshSessionResult()
    {
    }

    private RefreshSessionResult(Error? error)
        : base(error)
    {
    }

    internal static RefreshSessionResult Success()
    {
        return new RefreshSessionResult(error: null);
    }

    internal static RefreshSessionResult Failure(Error error)
    {
        return new RefreshSessionResult(error);
    }
}
