/*
 * Reports whether a device is locked, with its source and reason. Strings start empty, and the
 * report time defaults to creation time in UTC.
 */
namespace EMM.Shared.Models.Device;

public sealed class ProtectionStateReportRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string EnrollmentToken { get; set; } = "";
    public bool IsLocked { get; set; }
    public string Source { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
}
