namespace TeldaZo;

/// <summary>
/// Represents the outcome of an outlet snapshot request.
/// </summary>
public sealed class GetSnapshotsResult : ResultBase
{
    private readonly OutletSnapshot[] _items;

    /// <summary>
    /// Initializes a new not-performed snapshot result.
    /// </summary>
    public GetSnapshotsResult()
    {
        _items = Array.Empty<OutletSnapshot>();
    }

    private GetSnapshotsResult(OutletSnapshot[] items, Error? error)
        : base(error)
    {
        _items = items;
    }

    /// <summary>
    /// Gets the number of snapshots in this result.
    /// </summary>
    public int Count => _items.Length;

    /// <summary>
    /// Gets one outlet snapshot by index.
    /// </summary>
    /// <param name="index">Zero-based snapshot index.</param>
    public OutletSnapshot GetSnapshot(int index)
    {
        if (index < 0 || index >= _items.Length)
        {
            return new OutletSnapshot();
        }

        return _items[index];
    }

    internal static GetSnapshotsResult Success(OutletSnapshot[] items)
    {
        return new GetSnapshotsResult(items, error: null);
    }

    internal static GetSnapshotsResult Failure(Error error)
    {
        return new GetSnapshotsResult(Array.Empty<OutletSnapshot>(), error);
    }
}
