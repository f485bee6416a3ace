using System.Diagnostics.CodeAnalysis;

namespace TeldaZo;

using System;
using System.Linq;

/// <summary>
/// Represents one visible asset from the server inventory.
/// </summary>
[SuppressMessage("Minor Code Smell", "S1121:Assignments should not be made from within sub-expressions", Justification = "<Offen>")]
public sealed class AssetInfo
{
    /// <summary>
    /// Initializes a new empty asset value.
    /// </summary>
    public AssetInfo()
        : this(id: string.Empty, name: null, type: null)
    {
    }

    internal AssetInfo(
        string id,
        string? name,
        string? type)
    {
        IsValid = !string.IsNullOrWhiteSpace(id);
        Id = id;
        Name = name ?? string.Empty;
        HasName = name is not null;
        Type = type ?? string.Empty;
        HasType = type is not null;
    }

    /// <summary>
    /// Gets a value indicating whether this value contains valid data.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Gets the asset identifier.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the optional visible asset name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Name"/> is available.
    /// </summary>
    public bool HasName { get; }

    /// <summary>
    /// Gets the optional asset type.
    /// </summary>
    public string Type { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Type"/> is available.
    /// </summary>
    public bool HasType { get; }
}
