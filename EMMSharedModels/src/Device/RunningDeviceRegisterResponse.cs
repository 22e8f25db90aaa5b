/*
 * Reply to registering a running device, with the outcome, customer and retailer contacts, and the
 * registered mobile number. It also carries an unlock code plus offline EMI amount, due-date text
 * and support message.
 */
namespace EMM.Shared.Models.Device;

using EMM.Shared.Models.Enrollment;

public class RunningDeviceRegisterResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string DeviceEnrollmentId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public string RetailerPhone { get; set; } = "";
    public string RegisteredMobileNumber { get; set; } = "";
    public string UnlockCode { get; set; } = "";
    public decimal OfflineEmiAmount { get; set; }
    public string OfflineDueDateText { get; set; } = "";
    public string OfflineSupportMessage { get; set; } = "";
}
