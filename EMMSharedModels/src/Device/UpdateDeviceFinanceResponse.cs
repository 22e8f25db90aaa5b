/*
 * Result of a device finance update, with an optional refreshed device summary.
 */
namespace EMM.Shared.Models.Device;

public class UpdateDeviceFinanceResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public DeviceSummaryResponse? Device { get; set; }
}
