namespace TeldaZo;

/// <summary>
/// Represents the outcome of a login operation.
/// </summary>
public sealed class LoginResult : ResultBase
{
    /// <summary>
    /// Initializes a new not-performed login result.
    /// </summary>
    public LoginResult()
    {
    }

    private LoginResult(Error? error)
        : base(error)
    {
    }

    internal static LoginResult Success()
    {
        return new LoginResult(error: null);
    }

    internal static LoginResult Failure(Error error)
    {
        return new LoginResult(error);
    }
}
