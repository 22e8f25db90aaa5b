/*
 * Declares the asynchronous calls a device makes to its backend: registration, heartbeats, push
 * tokens, command polling with result reporting, and SIM, payment and protection state reports.
 * Every call except command polling returns only a bool.
 */
using EMM.Shared.Models.Backend;
using EMM.Shared.Models.Commands;
using EMM.Shared.Models.Device;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EMM.AndroidDPC.Services
{
    public interface IBackendApiService
    {
        Task<bool> SendHeartbeatAsync(DeviceHeartbeatRequest request);
        Task<bool> RegisterDeviceAsync(RegisterDeviceRequest request);
        Task<bool> RegisterPushTokenAsync(RegisterPushTokenRequest request);

        /// <summary>
        /// Pending commands are looked up by the enrollment id string and come back as a list.
        /// </summary>
        Task<List<DeviceCommandDto>> GetPendingCommandsAsync(string deviceEnrollmentId);
        Task<bool> SendCommandResultAsync(CommandResultRequest request);

        Task<bool> ReportSimStateAsync(SimStateReportRequest request);
        Task<bool> ReportPaymentAsync(PaymentReportedRequest request);
        Task<bool> ReportProtectionStateAsync(ProtectionStateReportRequest request);
    }
}
