/*
 * Carries one enrollment record with customer, IMEIs, retailer, loan and FRP identity, plus
 * optional loan details from the shared models.
 */
using EMM.Shared.Models.Enrollment;

namespace EMM.AndroidDPC.Models.Provisioning;

public class EnrollmentRecordDto
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string EnrollmentToken { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string MobileNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string Imei1 { get; set; } = "";
    public string Imei2 { get; set; } = "";
    public string RetailerId { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public string RetailerPhone { get; set; } = "";
    public string LoanId { get; set; } = "";
    public string RecoveryEmail { get; set; } = "";
    public string FrpUserId { get; set; } = "";
    /// <summary>
    /// Nullable: a record may arrive without loan details.
    /// </summary>
    public LoanDetailsDto? LoanDetails { get; set; }
}
