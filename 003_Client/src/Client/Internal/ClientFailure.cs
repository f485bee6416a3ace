/*
 * Pairs an immutable error record (a numeric code, a message, and optional HTTP status and server
 * codes) with an exception that carries it, so a thrown failure keeps those structured details.
 */
namespace TeldaZo;

#pragma warning disable CA1034

internal sealed class Error
{
    public Error(
        int code,
        string message,
        int? httpStatusCode = null,
        int? serverErrorCode = null)
    {
        Code = code;
        Message = message;
        HttpStatusCode = httpStatusCode;
        ServerErrorCode = serverErrorCode;
    }

    public int Code { get; }

    public string Message { get; }

    public int? HttpStatusCode { get; }

    public int? ServerErrorCode { get; }
}

internal sealed class ClientFailure : Exception
{
    /// <summary>
    /// The exception's message is taken from the error's message, so both report the same text.
    /// </summary>
    public ClientFailure(Error error)
        : base(error.Message)
    {
        Error = error;
    }

    public Error Error { get; }
}
