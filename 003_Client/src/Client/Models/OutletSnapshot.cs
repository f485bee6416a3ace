using System.Diagnostics.CodeAnalysis;

namespace TeldaZo;

using System.Linq;

/// <summary>
/// Represents a bounded-age observed snapshot for one outlet.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1002:Do not expose generic lists")]
[SuppressMessage("Design", "CA1034:Nested types should not be visible")]
[SuppressMessage("Minor Code Smell", "S1121:Assignments should not be made from within sub-expressions", Justification = "<Pending>")]
public sealed class OutletSnapshot
{
    /// <summary>
    /// Initializes a new empty snapshot value.
    /// </summary>
    public OutletSnapshot()
        : this(
            outlet: new OutletInfo(),
            meterKwh: string.Empty,
            hasMeterKwh: false,
            meterTimestamp: 0,
            hasMeterTimestamp: false,
            online: false,
            hasOnline: false,
            onlineTimestamp: 0,
            hasOnlineTimestamp: false,
            desiredPower: false,
            hasDesiredPower: false,
            limitKwh: string.Empty,
            hasLimitKwh: false)
    {
    }

    internal OutletSnapshot(
        OutletInfo outlet,
        string meterKwh,
        bool hasMeterKwh,
        long meterTimestamp,
        bool hasMeterTimestamp,
        bool online,
        bool hasOnline,
        long onlineTimestamp,
        bool hasOnlineTimestamp,
        bool desiredPower,
        bool hasDesiredPower,
        string limitKwh,
        bool hasLimitKwh)
    {
        IsValid = outlet.IsValid;
        OutletKey = outlet.Key;
        DeviceId = outlet.DeviceId;
        HasDeviceId = outlet.HasDeviceId;
        DeviceName = outlet.DeviceName;
        HasDeviceName = outlet.HasDeviceName;
        Channel = outlet.Channel;
        HasChannel = outlet.HasChannel;
        MeterKwh = meterKwh;
        HasMeterKwh = hasMeterKwh;
        MeterTimestampUnixMilliseconds = meterTimestamp;
        HasMeterTimestamp = hasMeterTimestamp;
        Online = online;
        HasOnline = hasOnline;
        OnlineTimestampUnixMilliseconds = onlineTimestamp;
        HasOnlineTimestamp = hasOnlineTimestamp;
        DesiredPower = desiredPower;
        HasDesiredPower = hasDesiredPower;
        LimitKwh = limitKwh;
        HasLimitKwh = hasLimitKwh;
    }

    /// <summary>
    /// Gets a value indicating whether this value contains valid data.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Gets the outlet key.
    /// </summary>
    public string OutletKey { get; }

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

    /// <summary>
    /// Gets the latest fresh meter value or unavailable marker.
    /// </summary>
    public string MeterKwh { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="MeterKwh"/> is available.
    /// </summary>
    public bool HasMeterKwh { get; }

    /// <summary>
    /// Gets the meter observation time in Unix milliseconds.
    /// </summary>
    public long MeterTimestampUnixMilliseconds { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="MeterTimestampUnixMilliseconds"/> is available.
    /// </summary>
    public bool HasMeterTimestamp { get; }

    /// <summary>
    /// Gets a value indicating whether the provider reports the channel as online.
    /// </summary>
    public bool Online { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Online"/> is available.
    /// </summary>
    public bool HasOnline { get; }

    /// <summary>
    /// Gets the online-observation time in Unix milliseconds.
    /// </summary>
    public long OnlineTimestampUnixMilliseconds { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="OnlineTimestampUnixMilliseconds"/> is available.
    /// </summary>
    public bool HasOnlineTimestamp { get; }

    /// <summary>
    /// Gets the retained desired-power value.
    /// </summary>
    public bool DesiredPower { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="DesiredPower"/> is available.
    /// </summary>
    public bool HasDesiredPower { get; }

    /// <summary>
    /// Gets the latest fresh configured limit or unavailable marker.
    /// </summary>
    public string LimitKwh { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="LimitKwh"/> is available.
    /// </summary>
    public bool HasLimitKwh { get; }
}
