/*
 * Holds the enrollment token, enrollment id and backend base URL that provisioning supplies.
 */
namespace EMM.AndroidDPC.Models.Provisioning;

public class ProvisioningPayload
{
    public string EnrollmentToken { get; set; } = "";

    public string DeviceEnrollmentId { get; set; } = "";

    public string ApiBaseUrl { get; set; } = "";
}
