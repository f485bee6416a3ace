using System.Diagnostics.CodeAnalysis;

namespace TeldaZo;

using System.Linq;

/// <summary>
/// Represents configured outlet metadata.
/// </summary>
[SuppressMessage("Minor Code Smell", "S1121:Assignments should not be made from within sub-expressions", Justification = "<Pending>")]
public sealed class OutletInfo
{
    /// <summary>
    /// Initializes a new empty outlet configuration value.
    /// </summary>
    public OutletInfo()
        : this(key: string.Empty, deviceId: null, deviceName: null, channel: null)
    {
    }

    internal OutletInfo(
        string key,
        string? deviceId,
        string? deviceName,
        int? channel)
    {
        IsValid = !string.IsNullOrWhiteSpace(key);
        Key = key;
        DeviceId = deviceId ?? string.Empty;
        HasDeviceId = deviceId is not null;
        DeviceName = deviceName ?? string.Empty;
        HasDeviceName = deviceName is not null;
        Channel = channel ?? 0;
        HasChannel = channel.HasValue;
    }

    /// <summary>
    /// Gets a value indicating whether this value contains valid data.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Gets the outlet key.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Gets the optional associated device identifier.
    /// </summary>
    public string DeviceId { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="DeviceId"/> is available.
    /// </summary>
    public bool HasDeviceId { get; }

    /// <summary>
    /// Gets the optional associated device name.
    /// </summary>
    public string DeviceName { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="DeviceName"/> is available.
    /// </summary>
    public bool HasDeviceName { get; }

    /// <summary>
    /// Gets the optional provider-relative channel.
    /// </summary>
    public int Channel { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Channel"/> is available.
    /// </summary>
    public bool HasChannel { get; }
}
