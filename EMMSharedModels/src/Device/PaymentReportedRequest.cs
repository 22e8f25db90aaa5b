/*
 * Report that a payment was made for a device, carrying its enrollment token, source and UTC
 * report time.
 */
namespace EMM.Shared.Models.Device;

public sealed class PaymentReportedRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string EnrollmentToken { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
}
