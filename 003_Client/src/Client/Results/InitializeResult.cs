namespace TeldaZo;

/// <summary>
/// Represents the outcome of client initialization.
/// </summary>
public sealed class InitializeResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed initialization result.
    /// </summary>
    public InitializeResult()
    {
    }

    private InitializeResult(Error? error)
        : base(error)
    {
    }

    internal static InitializeResult Success()
    {
        return new InitializeResult(error: null);
    }

    internal static InitializeResult Failure(Error error)
    {
        return new InitializeResult(error);
    }
}
