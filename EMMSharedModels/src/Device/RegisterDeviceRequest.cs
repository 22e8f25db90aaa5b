/*
 * Registration details linking an enrollment ID to a customer, loan, retailer and FRP recovery
 * account; every field defaults to an empty string rather than null.
 */
namespace EMM.Shared.Models.Device;

public class RegisterDeviceRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string MobileNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string LoanId { get; set; } = "";
    public string RetailerId { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public string RecoveryEmail { get; set; } = "";
    public string FrpUserId { get; set; } = "";
}
