/*
 * Snapshot of a device's SIM state (phone number, carrier, slot, subscription ID and SIM serial
 * hash), tagged with the enrollment token and UTC report time.
 */
namespace EMM.Shared.Models.Device;

public sealed class SimStateReportRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string EnrollmentToken { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CarrierName { get; set; } = "";
    public string SlotIndex { get; set; } = "";
    public string SubscriptionId { get; set; } = "";
    public string SimSerialHash { get; set; } = "";
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
}
