using System.Diagnostics.CodeAnalysis;

namespace TeldaZo;

/// <summary>
/// Base type for all result values.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1000:Do not declare static members on generic types")]
public partial class ResultBase
{
    /// <summary>
    /// Initializes a new result with the not-performed error state.
    /// </summary>
    public ResultBase()
        : this(
            new Error(
                ClientErrorCode.OperationNotPerformed,
                "No operation has been performed."))
    {
    }

    /// <summary>
    /// Gets a value indicating whether the operation succeeded.
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// Gets the stable error code. A value of <c>0</c> means success.
    /// </summary>
    public int ErrorCode { get; }

    /// <summary>
    /// Gets the diagnostic error message. Empty for success.
    /// </summary>
    public string ErrorMessage { get; }

    /// <summary>
    /// Gets a value indicating whether an HTTP status code is available.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1033:Interface methods should be callable by child types")]
    [SuppressMessage("Minor Code Smell", "S2325:Make 'IsSuccess' a static property")]
    public bool HasHttpStatusCode { get; }

    /// <summary>
    /// Gets the HTTP status code when available.
    /// </summary>
    public int HttpStatusCode { get; }

    /// <summary>
    /// Gets a value indicating whether a server error code is available.
    /// </summary>
    public bool HasServerErrorCode { get; }

    /// <summary>
    /// Gets the server error code when available.
    /// </summary>
    public int ServerErrorCode { get; }
}
