/*
 * Heartbeat payload with a device's identity, agent mode, device-owner and admin state,
 * per-permission flags and a protection status. Most permission flags default to true.
 * Accessibility, battery unrestriction, device owner and admin default to false, so a sender that
 * omits them reports those as off.
 */
namespace EMM.Shared.Models.Backend;

using System;

public class DeviceHeartbeatRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string AgentMode { get; set; } = "DeviceOwner";
    public string DeviceId { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string AndroidVersion { get; set; } = "";
    public bool IsDeviceOwner { get; set; }
    public bool IsAdminActive { get; set; }
    public bool HasRuntimePermission { get; set; } = true;
    public bool HasNotificationPermission { get; set; } = true;
    public bool HasOverlayPermission { get; set; } = true;
    public bool HasUsageAccessPermission { get; set; } = true;
    public bool HasWriteSettingsPermission { get; set; } = true;
    public bool HasAccessibilityPermission { get; set; }
    public bool IsBatteryUnrestricted { get; set; }
    public string ProtectionStatus { get; set; } = "Healthy";
    public string MissingPermissions { get; set; } = "";
    public DateTime HeartbeatAtUtc { get; set; } = DateTime.UtcNow;
}
