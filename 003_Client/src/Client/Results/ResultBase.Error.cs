namespace TeldaZo;

public partial class ResultBase
{
    /// <summary>
    /// Initializes a new result from an error; <c>null</c> means success.
    /// </summary>
    private protected ResultBase(Error? error)
    {
        IsSuccess = error is null;
        ErrorCode = error?.Code ?? ClientErrorCode.None;
        ErrorMessage = error?.Message ?? string.Empty;
        HasHttpStatusCode = error?.HttpStatusCode is not null;
        HttpStatusCode = error?.HttpStatusCode ?? 0;
        HasServerErrorCode = error?.ServerErrorCode is not null;
        ServerErrorCode = error?.ServerErrorCode ?? 0;
    }
}
