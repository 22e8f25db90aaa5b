/*
 * Posts device reports to fixed /api/dpc/ paths and fetches pending commands. The server base
 * address is read from the provisioning payload on every call, so a newly saved URL takes effect
 * without rebuilding the service. Failures are not thrown: posts return false and the command
 * fetch returns an empty list, with the exception logged. One static HttpClient with a 30-second
 * timeout is shared by all instances.
 */
using System.Net.Http.Json;
using EMM.AndroidDPC.Services;
using EMM.Shared.Models.Backend;
using EMM.Shared.Models.Commands;
using EMM.Shared.Models.Device;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public class BackendApiService : IBackendApiService
{
    /// <summary>
    /// Static and shared across instances, which callers create per operation, so connections are
    /// reused instead of opened per client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly IProvisioningService _provisioningService;

    // The policy service is part of the callers' construction pattern; the calls only need the
    // provisioning payload's API base URL.
    public BackendApiService(IDevicePolicyService devicePolicyService, IProvisioningService provisioningService)
    {
        _provisioningService = provisioningService;
    }

    public Task<bool> SendHeartbeatAsync(DeviceHeartbeatRequest request) => PostAsync("/api/dpc/heartbeat", request);

    public Task<bool> RegisterDeviceAsync(RegisterDeviceRequest request) => PostAsync("/api/dpc/register", request);

    public Task<bool> RegisterPushTokenAsync(RegisterPushTokenRequest request) => PostAsync("/api/dpc/push-token", request);

    public Task<bool> SendCommandResultAsync(CommandResultRequest request) => PostAsync("/api/dpc/commands/result", request);

    public Task<bool> ReportSimStateAsync(SimStateReportRequest request) => PostAsync("/api/dpc/sim-state", request);

    public Task<bool> ReportPaymentAsync(PaymentReportedRequest request) => PostAsync("/api/dpc/payment-reported", request);

    public Task<bool> ReportProtectionStateAsync(ProtectionStateReportRequest request) => PostAsync("/api/dpc/protection-state", request);

    public async Task<List<DeviceCommandDto>> GetPendingCommandsAsync(string deviceEnrollmentId)
    {
        try
        {
            var baseUri = await GetBaseUriAsync();
            if (baseUri is null || string.IsNullOrWhiteSpace(deviceEnrollmentId))
                return new List<DeviceCommandDto>();

            var uri = new Uri(baseUri, $"/api/dpc/commands/{Uri.EscapeDataString(deviceEnrollmentId)}/pending");
            return await Http.GetFromJsonAsync<List<DeviceCommandDto>>(uri) ?? new List<DeviceCommandDto>();
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "Fetching pending commands failed");
            return new List<DeviceCommandDto>();
        }
    }

    private async Task<bool> PostAsync<T>(string path, T request)
    {
        try
        {
            var baseUri = await GetBaseUriAsync();
            if (baseUri is null || request is null)
                return false;

            using var response = await Http.PostAsJsonAsync(new Uri(baseUri, path), request);
            // Any non-2xx status counts as failure; the response body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, $"Backend call {path} failed");
            return false;
        }
    }

    private async Task<Uri?> GetBaseUriAsync()
    {
        var payload = await _provisioningService.GetProvisioningPayloadAsync();
        // A missing payload, a missing URL or a relative URL yields null, which both callers treat
        // as "not configured" and skip the request.
        return Uri.TryCreate(payload?.ApiBaseUrl, UriKind.Absolute, out var uri) ? uri : null;
    }
}
