using System.Diagnostics.CodeAnalysis;

namespace TeldaZo;

/// <summary>
/// Stable client error codes.
/// </summary>
[SuppressMessage("Maintainability", "CA1720:Identifier contains type name")]
[SuppressMessage("Naming", "CA1720:Identifier contains type name")]
[SuppressMessage("Design", "CA1034:Nested types should not be visible")]
public sealed class ClientErrorCode
{
    /// <summary>
    /// No error.
    /// </summary>
    public const int None = 0;

    /// <summary>
    /// The client configuration is invalid.
    /// </summary>
    public const int InvalidConfiguration = 1_000;

    /// <summary>
    /// A public argument is invalid.
    /// </summary>
    public const int InvalidArgument = 1_001;

    /// <summary>
    /// The operation requires authentication.
    /// </summary>
    public const int NotAuthenticated = 1_002;

    /// <summary>
    /// Login or session renewal failed.
    /// </summary>
    public const int AuthenticationFailed = 1_003;

    /// <summary>
    /// The operation was cancelled.
    /// </summary>
    public const int Cancelled = 1_004;

    /// <summary>
    /// The operation exceeded the configured timeout budget.
    /// </summary>
    public const int Timeout = 1_005;

    /// <summary>
    /// A network transport error occurred.
    /// </summary>
    public const int NetworkError = 1_006;

    /// <summary>
    /// The server returned a non-success HTTP status.
    /// </summary>
    public const int HttpError = 1_007;

    /// <summary>
    /// The server response had an unexpected structure.
    /// </summary>
    public const int InvalidResponse = 1_008;

    /// <summary>
    /// A required response value was missing.
    /// </summary>
    public const int MissingData = 1_009;

    /// <summary>
    /// A public operation was called after disposal.
    /// </summary>
    public const int ClientDisposed = 1_010;

    /// <summary>
    /// No operation has been performed yet.
    /// </summary>
    public const int OperationNotPerformed = 1_011;

    /// <summary>
    /// An unexpected internal error occurred.
    /// </summary>
    public const int UnexpectedError = 1_099;
}
