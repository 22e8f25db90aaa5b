/*
 * Result of releasing a device: a success flag, a message, and optionally the updated loan details
 * and device summary.
 */
namespace EMM.Shared.Models.Device;

using EMM.Shared.Models.Enrollment;

public class ReleaseDeviceResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string DeviceEnrollmentId { get; set; } = "";
    public LoanDetailsDto? LoanDetails { get; set; }
    public DeviceSummaryResponse? Device { get; set; }
}
