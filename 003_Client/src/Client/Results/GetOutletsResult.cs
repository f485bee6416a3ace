namespace TeldaZo;

/// <summary>
/// Represents the outcome of an outlet configuration request.
/// </summary>
public sealed class GetOutletsResult : ResultBase
{
    private readonly OutletInfo[] _items;

    /// <summary>
    /// Initializes a new not-performed outlet configuration result.
    /// </summary>
    public GetOutletsResult()
    {
        _items = Array.Empty<OutletInfo>();
    }

    private GetOutletsResult(OutletInfo[] items, Error? error)
        : base(error)
    {
        _items = items;
    }

    /// <summary>
    /// Gets the number of outlets in this result.
    /// </summary>
    public int Count => _items.Length;

    /// <summary>
    /// Gets one outlet configuration by index.
    /// </summary>
    /// <param name="index">Zero-based outlet index.</param>
    public OutletInfo GetOutlet(int index)
    {
        if (index < 0 || index >= _items.Length)
        {
            return new OutletInfo();
        }

        return _items[index];
    }

    internal static GetOutletsResult Success(OutletInfo[] items)
    {
        return new GetOutletsResult(items, error: null);
    }

    internal static GetOutletsResult Failure(Error error)
    {
        return new GetOutletsResult(Array.Empty<OutletInfo>(), error);
    }
}
