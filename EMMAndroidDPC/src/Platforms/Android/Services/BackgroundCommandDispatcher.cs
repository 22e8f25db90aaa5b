/*
 * Runs one command cycle: it finds the enrolment id, sends a heartbeat, fetches pending commands,
 * then executes each one in list order and reports its result. Each cycle builds its own policy,
 * provisioning, backend and execution services instead of taking them from the DI container. A
 * static semaphore lets one cycle run at a time, and an overlapping request returns zero at once.
 * The class also hands new push tokens to the registration service and starts the keep-alive
 * service.
 */
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Services;
using EMM.Shared.Models.Backend;
using EMM.Shared.Models.Commands;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public static class BackgroundCommandDispatcher
{
    // Polls come from the keep-alive loop, the alarm, boot, push and provisioning; one at a time.
    private static readonly SemaphoreSlim PollGate = new(1, 1);

    public static async Task<int> PollAndExecuteOnceAsync(string reason)
    {
        // A zero timeout makes this a try-lock: a second caller never waits, it returns
        // immediately.
        if (!await PollGate.WaitAsync(0))
        {
            DebugLogger.Log("Command poll skipped, another poll is running. Reason=" + reason);
            // Returning before the try block means Release is not called for a permit this call
            // never took.
            return 0;
        }

        // Counts commands that ran, including failed ones; the count so far is still returned if
        // the cycle throws partway.
        var executed = 0;
        try
        {
            var devicePolicyService = new DevicePolicyService();
            var provisioningService = new ProvisioningService(devicePolicyService);
            // Right after provisioning the enrolment is not saved yet; the provisioning payload names it already.
            var enrollmentId = (await devicePolicyService.GetEnrollmentInfoAsync())?.DeviceEnrollmentId;
            if (string.IsNullOrWhiteSpace(enrollmentId))
                enrollmentId = (await provisioningService.GetProvisioningPayloadAsync())?.DeviceEnrollmentId;
            if (string.IsNullOrWhiteSpace(enrollmentId))
                return 0;

            var backendApiService = new BackendApiService(devicePolicyService, provisioningService);
            var commandExecutionService = new CommandExecutionService(devicePolicyService);

            var isDeviceOwner = await devicePolicyService.IsDeviceOwnerAsync();
            // The heartbeat result is not checked; commands are fetched even if the heartbeat post
            // fails.
            await backendApiService.SendHeartbeatAsync(new DeviceHeartbeatRequest
            {
                DeviceEnrollmentId = enrollmentId,
                AgentMode = isDeviceOwner ? "DeviceOwner" : "DeviceAdmin",
                Manufacturer = global::Android.OS.Build.Manufacturer ?? "",
                Model = global::Android.OS.Build.Model ?? "",
                AndroidVersion = global::Android.OS.Build.VERSION.Release ?? "",
                IsDeviceOwner = isDeviceOwner,
                IsAdminActive = await devicePolicyService.IsAdminActiveAsync(),
                HeartbeatAtUtc = DateTime.UtcNow,
            });

            // A failed fetch yields an empty list, so the cycle then ends normally and returns
            // zero.
            foreach (var dto in await backendApiService.GetPendingCommandsAsync(enrollmentId))
            {
                var result = await commandExecutionService.ExecuteAsync(new DeviceCommand
                {
                    CommandId = dto.CommandId,
                    Type = dto.CommandType,
                    PackageName = dto.PackageName,
                    Title = dto.Title,
                    Message = dto.Message,
                    DueDateText = dto.DueDateText,
                    RetailerName = dto.RetailerName,
                    RetailerPhone = dto.RetailerPhone,
                    EmiAmount = dto.EmiAmount,
                    CreatedAtUtc = dto.CreatedAtUtc,
                });
                // Counted once the handler has run, whether or not it succeeded.
                executed++;

                // The result post is not retried; if it fails, the command's outcome remains only
                // in the log.
                await backendApiService.SendCommandResultAsync(new CommandResultRequest
                {
                    DeviceEnrollmentId = enrollmentId,
                    CommandId = result.CommandId,
                    CommandType = result.Type,
                    Success = result.Success,
                    Message = result.Message,
                    ExecutedAtUtc = result.ExecutedAtUtc,
                });
                DebugLogger.Log($"Command {result.CommandId} ({result.Type}) success={result.Success}. Reason={reason}");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "Command poll failed. Reason=" + reason);
        }
        finally
        {
            // Released in finally, so a cycle that throws does not block every later poll.
            PollGate.Release();
        }

        return executed;
    }

    /// <summary>
    /// Routes a new push token through a freshly built backend and registration service, the same
    /// chain App uses after provisioning.
    /// </summary>
    public static Task HandleNewTokenAsync(string token, string reason)
    {
        var devicePolicyService = new DevicePolicyService();
        var backendApiService = new BackendApiService(devicePolicyService, new ProvisioningService(devicePolicyService));
        return new FcmPushRegistrationService(backendApiService, devicePolicyService).RegisterTokenAsync(token, reason);
    }

    public static void EnsureKeepAlive() => DpcKeepAliveService.EnsureStarted(global::Android.App.Application.Context);
}
