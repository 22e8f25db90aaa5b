/*
 * Data carriers for one location fix and a wider device status snapshot; the snapshot can embed a
 * fix, and Success plus Message on the fix tell whether a reading was obtained.
 */
namespace EMM.AndroidDPC.Models;

public class DeviceLocationInfo
{
    public bool Success { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public float AccuracyMeters { get; set; }

    public DateTime TimestampUtc { get; set; }

    public string Provider { get; set; } = "";

    public string Message { get; set; } = "";
}

public class DeviceTelemetryInfo
{
    public int BatteryPercent { get; set; }

    public bool IsCharging { get; set; }

    public bool IsWifiConnected { get; set; }

    public string NetworkType { get; set; } = "";

    public string CarrierName { get; set; } = "";

    public string PhoneNumber { get; set; } = "";

    public string AndroidId { get; set; } = "";

    public string Manufacturer { get; set; } = "";

    public string Model { get; set; } = "";

    public string AndroidVersion { get; set; } = "";

    public int SimCount { get; set; }

    /// <summary>
    /// Nullable, so a snapshot can be built and sent without any location fix.
    /// </summary>
    public DeviceLocationInfo? Location { get; set; }
}
