/*
 * Sends this device's FCM registration token to the backend, tied to its enrollment id.
 * SyncCurrentTokenAsync makes sure Firebase is initialized, prefers the token cached by
 * PushTokenLocalStore, and asks Firebase Messaging only when none is cached, then hands the token
 * to RegisterTokenAsync. RegisterTokenAsync caches the token first, so a device that is not yet
 * enrolled keeps it for a later attempt. Both methods log failures with the caller's reason text
 * and return false instead of throwing.
 */
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Services;
using EMM.Shared.Models.Device;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public class FcmPushRegistrationService
{
    private readonly IBackendApiService _backendApiService;
    private readonly IDevicePolicyService _devicePolicyService;

    public FcmPushRegistrationService(
        IBackendApiService backendApiService,
        IDevicePolicyService devicePolicyService)
    {
        _backendApiService = backendApiService;
        _devicePolicyService = devicePolicyService;
    }

    public async Task<bool> SyncCurrentTokenAsync(string reason)
    {
        try
        {
            var context = global::Android.App.Application.Context;
            // Without a Firebase app no token can be fetched, so the sync reports false.
            if (!FirebaseBootstrapper.EnsureInitialized(context))
                return false;

            var token = PushTokenLocalStore.Get(context);
            // A cached token wins; Firebase is asked only when the cache is empty or blank.
            if (string.IsNullOrWhiteSpace(token))
            {
                token = await Firebase.Messaging.FirebaseMessaging.Instance.GetToken().AwaitStringResultAsync();
            }

            if (string.IsNullOrWhiteSpace(token))
                return false;

            return await RegisterTokenAsync(token, reason);
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "FCM token sync failed. Reason=" + reason);
            return false;
        }
    }

    public async Task<bool> RegisterTokenAsync(string token, string reason)
    {
        try
        {
            // Saved before the enrollment check, so the token survives a missing enrollment or a
            // failed backend call.
            PushTokenLocalStore.Save(global::Android.App.Application.Context, token);

            var enrollment = await _devicePolicyService.GetEnrollmentInfoAsync();
            // False here means the registration is deferred until an enrollment id exists, not
            // that an error occurred.
            if (enrollment is null || string.IsNullOrWhiteSpace(enrollment.DeviceEnrollmentId))
            {
                DebugLogger.Log("FCM token cached locally until enrollment exists. Reason=" + reason);
                return false;
            }

            var success = await _backendApiService.RegisterPushTokenAsync(new RegisterPushTokenRequest
            {
                DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
                PushProvider = "fcm",
                RegistrationToken = token,
                UpdatedAtUtc = DateTime.UtcNow,
            });

            DebugLogger.Log(success
                ? "FCM token registered with backend. Reason=" + reason
                : "FCM token registration failed. Reason=" + reason);

            return success;
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "FCM token registration failed. Reason=" + reason);
            return false;
        }
    }
}
