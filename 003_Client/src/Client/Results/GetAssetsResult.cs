namespace TeldaZo;

/// <summary>
/// Represents the outcome of an asset inventory request.
/// </summary>
public sealed class GetAssetsResult : ResultBase
{
    private readonly AssetInfo[] _items;

    /// <summary>
    /// Initializes a new not-performed asset inventory result.
    /// </summary>
    public GetAssetsResult()
    {
        _items = Array.Empty<AssetInfo>();
    }

    private GetAssetsResult(AssetInfo[] items, Error? error)
        : base(error)
    {
        _items = items;
    }

    /// <summary>
    /// Gets the number of assets in this result.
    /// </summary>
    public int Count => _items.Length;

    /// <summary>
    /// Gets one asset by index.
    /// </summary>
    /// <param name="index">Zero-based asset index.</param>
    public AssetInfo GetAsset(int index)
    {
        if (index < 0 || index >= _items.Length)
        {
            return new AssetInfo();
        }

        return _items[index];
    }

    internal static GetAssetsResult Success(AssetInfo[] items)
    {
        return new GetAssetsResult(items, error: null);
    }

    internal static GetAssetsResult Failure(Error error)
    {
        return new GetAssetsResult(Array.Empty<AssetInfo>(), error);
    }
}
