/*
 * Push registration token for a device; the provider defaults to "fcm" and the timestamp to
 * construction time.
 */
namespace EMM.Shared.Models.Device;

using System;

public class RegisterPushTokenRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string PushProvider { get; set; } = "fcm";
    public string RegistrationToken { get; set; } = "";
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
