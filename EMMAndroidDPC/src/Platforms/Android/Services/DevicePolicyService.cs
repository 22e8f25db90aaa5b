/*
 * Wraps DevicePolicyManager, user restrictions, wallpaper, alarms, notifications and device
 * readings behind IDevicePolicyService for this app's admin receiver. Most changes go through Run
 * or Policy, which turn an exception into a logged false result. Reads go through Try, which
 * returns a fallback instead. Lock details, enrolment, FRP debug info and a restore state are kept
 * as JSON strings in one private preferences file via Load and Save. Composite operations, such as
 * applying or clearing EMI restrictions and releasing the device, call these building blocks in a
 * set order and mostly ignore the results of individual steps.
 */
using System.Text.Json;
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using AndroidX.Core.App;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Platforms.Android.Receivers;
using EMM.AndroidDPC.Services;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public class DevicePolicyService : IDevicePolicyService
{
    /// <summary>
    /// All persisted state lives in this one preferences file under the keys below; saving null
    /// removes a key.
    /// </summary>
    private const string PrefsName = "emi_dpc_prefs";
    private const string LockKey = "emi_lock_json";
    private const string EnrollmentKey = "enrollment_json";
    private const string FrpKey = "frp_debug_json";
    private const string RestoreKey = "mock_restore_json";
    /// <summary>
    /// A fixed request code with UpdateCurrent means scheduling a reminder replaces the previously
    /// pending one rather than adding another.
    /// </summary>
    private const int ReminderRequestCode = 3101;
    private const int RebootNotificationId = 3102;

    /// <summary>
    /// Expands to fully qualified names such as android.permission.READ_SMS.
    /// </summary>
    private static readonly string[] CorePermissions = new[]
        { "READ_PHONE_STATE", "READ_PHONE_NUMBERS", "RECEIVE_SMS", "READ_SMS", "ACCESS_FINE_LOCATION", "ACCESS_COARSE_LOCATION" }
        .Select(p => "android.permission." + p).ToArray();

    /// <summary>
    /// Shared by the device summary, which lists the labels of restrictions currently set, and by
    /// release, which clears each key.
    /// </summary>
    private static readonly (string Key, string Label)[] SummaryRestrictions =
    {
        (UserManager.DisallowFactoryReset, "factory reset blocked"),
        (UserManager.DisallowNetworkReset, "reset options disabled"),
        (UserManager.DisallowSafeBoot, "safe boot blocked"),
        (UserManager.DisallowDebuggingFeatures, "debugging blocked"),
        (UserManager.DisallowUsbFileTransfer, "USB file transfer disabled"),
    };

    /// <summary>
    /// Static so that a reboot scheduled through one instance can be replaced or cancelled through
    /// another. Holds the token of the one pending reboot, or null.
    /// </summary>
    private static CancellationTokenSource? _pendingReboot;

    private readonly Context _context;
    private readonly DevicePolicyManager? _dpm;
    private readonly ComponentName _admin;

    public DevicePolicyService()
    {
        _context = global::Android.App.Application.Context;
        _dpm = _context.GetSystemService(Context.DevicePolicyService) as DevicePolicyManager;
        // Identifies the admin receiver passed to every DevicePolicyManager call that takes an
        // admin component.
        _admin = new ComponentName(_context, Java.Lang.Class.FromType(typeof(DpcDeviceAdminReceiver)));
    }

    /// <summary>
    /// Used for device-owner checks, lock task packages, permission grants and broadcast targeting.
    /// </summary>
    private string PackageName => _context.PackageName ?? "com.velreria.dpc";

    /// <summary>
    /// A missing manager or any exception reads as false.
    /// </summary>
    public bool IsAdminActive() => Try(() => _dpm?.IsAdminActive(_admin) == true);

    public bool IsDeviceOwner() => Try(() => _dpm?.IsDeviceOwnerApp(PackageName) == true);

    public Task<bool> IsAdminActiveAsync() => Task.FromResult(IsAdminActive());
    public Task<bool> IsDeviceOwnerAsync() => Task.FromResult(IsDeviceOwner());

    /// <summary>
    /// If admin is already active this returns true with no UI. Otherwise true only means the
    /// system activation screen was launched, not that the user accepted.
    /// </summary>
    public Task<bool> RequestAdminActivationAsync() => IsAdminActive() ? Task.FromResult(true) : Run("Request admin activation", () =>
        _context.StartActivity(new Intent(DevicePolicyManager.ActionAddDeviceAdmin)
            .PutExtra(DevicePolicyManager.ExtraDeviceAdmin, _admin)
            .PutExtra(DevicePolicyManager.ExtraAddExplanation, "Device administration protects this financed device.")
            .AddFlags(ActivityFlags.NewTask)));

    public Task<bool> LockDeviceAsync() => Policy("Lock now", dpm => dpm.LockNow());

    public Task<bool> SetCameraDisabledAsync(bool disabled)
        => Policy("Camera", dpm => dpm.SetCameraDisabled(_admin, disabled));

    public Task<bool> SetScreenCaptureDisabledAsync(bool disabled)
        => Policy("Screen capture", dpm => dpm.SetScreenCaptureDisabled(_admin, disabled));

    public Task<bool> SetFactoryResetBlockedAsync(bool blocked) => SetRestriction(UserManager.DisallowFactoryReset, blocked);
    public Task<bool> SetResetOptionsDisabledAsync(bool disabled) => SetRestriction(UserManager.DisallowNetworkReset, disabled);
    public Task<bool> SetSafeBootBlockedAsync(bool blocked) => SetRestriction(UserManager.DisallowSafeBoot, blocked);
    public Task<bool> SetDebuggingFeaturesBlockedAsync(bool blocked) => SetRestriction(UserManager.DisallowDebuggingFeatures, blocked);
    public Task<bool> SetUsbFileTransferDisabledAsync(bool disabled) => SetRestriction(UserManager.DisallowUsbFileTransfer, disabled);

    /// <summary>
    /// Blocking hides secure and unredacted notifications on the keyguard. Unblocking sets None,
    /// which clears every disabled keyguard feature, not just these two.
    /// </summary>
    public Task<bool> SetNotificationConfigBlockedAsync(bool blocked)
        => Policy("Keyguard notifications", dpm => dpm.SetKeyguardDisabledFeatures(_admin, blocked
            ? KeyguardDisabledFeatures.SecureNotifications | KeyguardDisabledFeatures.UnredactedNotifications
            : KeyguardDisabledFeatures.None));

    public Task<bool> RebootDeviceAsync() => Policy("Reboot", dpm => dpm.Reboot(_admin));

    /// <summary>
    /// Requires device owner. Returns true once the reboot is scheduled, not after it happens.
    /// </summary>
    public Task<bool> ScheduleRebootWithWarningAsync(string message, int delaySeconds)
    {
        if (_dpm is null || !IsDeviceOwner())
            return Task.FromResult(false);

        var cts = new CancellationTokenSource();
        // Swapping in the new token and cancelling the old one leaves only the latest schedule
        // able to reboot.
        Interlocked.Exchange(ref _pendingReboot, cts)?.Cancel();
        ShowRebootWarning(string.IsNullOrWhiteSpace(message) ? "This device will restart shortly." : message, delaySeconds);
        // A negative delay is clamped to zero. Cancelling the token cancels the delay, and
        // OnlyOnRanToCompletion then skips the continuation.
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, delaySeconds)), cts.Token).ContinueWith(_ =>
        {
            // Reboots only if this token is still the pending one, and the compare-exchange also
            // clears the slot. A later schedule or a cancel will have replaced it.
            if (Interlocked.CompareExchange(ref _pendingReboot, null, cts) == cts)
                Run("Scheduled reboot", () => _dpm.Reboot(_admin));
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
        return Task.FromResult(true);
    }

    public Task<bool> CancelPendingRebootAsync()
    {
        // Taking the token out first makes a running timer's compare-exchange fail, so it will not
        // reboot.
        var pending = Interlocked.Exchange(ref _pendingReboot, null);
        pending?.Cancel();
        if (pending is not null)
            Try(() => { NotificationManagerCompat.From(_context)?.Cancel(RebootNotificationId); return true; });
        // True only when there was a pending reboot to cancel.
        return Task.FromResult(pending is not null);
    }

    /// <summary>
    /// With null info a generic managed-device text is drawn; otherwise the lock details are drawn.
    /// For example, EmiAmount 12500 formats with N0 as "₹ 12,500" in a culture with comma grouping.
    /// </summary>
    public Task<bool> SetGlobalPrinevioWallpaperAsync(EmiLockInfo? info = null) => Run("Wallpaper", () =>
    {
        var lines = info is null
            ? new List<string> { "This device is managed and protected.", "Contact your retailer for support." }
            : new List<string>
            {
                "Device locked: EMI payment pending",
                $"Customer: {info.CustomerName}",
                $"Agreement No: {info.AgreementNo}",
                $"EMI Amount: ₹ {info.EmiAmount:N0}",
                $"Due: {info.DueDateText}",
                $"Retailer: {info.RetailerName} {info.RetailerPhone}".TrimEnd(),
            };

        var bitmap = Bitmap.CreateBitmap(1080, 2340, Bitmap.Config.Argb8888);
        var canvas = new Canvas(bitmap);
        canvas.DrawColor(Color.Rgb(7, 20, 44));
        var paint = new Paint { Color = Color.White, TextSize = 48 };
        // Lines start at y=900 in 80-pixel steps, so the sixth line sits at y=1300 on the
        // 1080×2340 bitmap.
        for (var i = 0; i < lines.Count; i++)
            canvas.DrawText(lines[i], 80, 900 + i * 80, paint);

        Wallpapers.SetBitmap(bitmap);
    });

    public Task<bool> ClearWallpaperAsync() => Run("Clear wallpaper", () => Wallpapers.Clear());

    /// <summary>
    /// Throws inside Run when the service is unavailable, so the wallpaper calls return false
    /// instead of crashing.
    /// </summary>
    private WallpaperManager Wallpapers => WallpaperManager.GetInstance(_context) ?? throw new InvalidOperationException("No wallpaper service");

    public Task<bool> ClearPasswordPolicyAsync()
        => Policy("Password policy", dpm => dpm.SetPasswordQuality(_admin, PasswordQuality.Unspecified));

    public Task<bool> SetLockScreenInfoAsync(string message)
        => Policy("Lock screen info", dpm => dpm.SetDeviceOwnerLockScreenInfo(_admin, message));

    /// <summary>
    /// Permits lock task for this package only and hides the status bar; disabling sets an empty
    /// package list and restores the status bar.
    /// </summary>
    public Task<bool> EnableEmiLockModeAsync() => Policy("Enable lock mode", dpm =>
    {
        dpm.SetLockTaskPackages(_admin, new[] { PackageName });
        dpm.SetStatusBarDisabled(_admin, true);
    });

    public Task<bool> DisableEmiLockModeAsync() => Policy("Disable lock mode", dpm =>
    {
        dpm.SetLockTaskPackages(_admin, Array.Empty<string>());
        dpm.SetStatusBarDisabled(_admin, false);
    });

    /// <summary>
    /// ClearTop and SingleTop bring an existing lock activity forward instead of creating a second
    /// one.
    /// </summary>
    public Task<bool> ShowEmiLockScreenAsync() => Run("Show lock screen", () => _context.StartActivity(
        new Intent(_context, typeof(EmiLockActivity)).AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop)));

    /// <summary>
    /// Sets IsLocked on the caller's object and saves it before any UI change. It then applies lock
    /// mode, lock-screen text and wallpaper. Only the result of launching the lock screen is
    /// returned.
    /// </summary>
    public async Task<bool> ApplyEmiRestrictionsAsync(EmiLockInfo info)
    {
        info.IsLocked = true;
        await SaveCurrentEmiLockInfoAsync(info);
        await EnableEmiLockModeAsync();
        // TrimEnd drops the trailing space when the phone is empty.
        await SetLockScreenInfoAsync($"EMI payment pending. Contact {info.RetailerName} {info.RetailerPhone}".TrimEnd());
        await SetGlobalPrinevioWallpaperAsync(info);
        return await ShowEmiLockScreenAsync();
    }

    /// <summary>
    /// Undoes ApplyEmiRestrictionsAsync: it removes the saved lock, lifts lock mode, blanks the
    /// lock-screen text and clears the wallpaper. The broadcast is limited to this package, and
    /// only its send result is returned.
    /// </summary>
    public async Task<bool> ClearEmiRestrictionsAsync()
    {
        await ClearCurrentEmiLockInfoAsync();
        await DisableEmiLockModeAsync();
        await SetLockScreenInfoAsync("");
        await ClearWallpaperAsync();
        return await Run("Clear lock broadcast",
            () => _context.SendBroadcast(new Intent(EmiLockActivity.ClearEmiLockAction).SetPackage(PackageName)));
    }

    /// <summary>
    /// Clears the pending reboot and the EMI lock, then each summary restriction and the other
    /// policies. Next it unhides and unsuspends apps. Device ownership is dropped last, because the
    /// earlier policy calls need it. Only the final step's result is returned.
    /// </summary>
    public async Task<bool> ReleaseDeviceAsync()
    {
        if (!IsDeviceOwner())
            return false;

        await CancelPendingRebootAsync();
        await ClearEmiRestrictionsAsync();
        foreach (var restriction in SummaryRestrictions)
            await SetRestriction(restriction.Key, false);
        await SetCameraDisabledAsync(false);
        await SetScreenCaptureDisabledAsync(false);
        await SetNotificationConfigBlockedAsync(false);
        await ClearPasswordPolicyAsync();
        await ClearFrpPolicyAsync();
        foreach (var app in await GetInstalledAppsAsync())
        {
            // A read that throws counts as not hidden or not suspended, so that app is left
            // unchanged.
            if (Try(() => _dpm!.IsApplicationHidden(_admin, app.PackageName)))
                await HideAppAsync(app.PackageName, false);
            if (Try(() => _dpm!.IsPackageSuspended(_admin, app.PackageName)))
                await SuspendAppAsync(app.PackageName, false);
        }

        return await Policy("Clear device owner", dpm => dpm.ClearDeviceOwnerApp(PackageName));
    }

    public Task<EmiLockInfo?> GetCurrentEmiLockInfoAsync() => Task.FromResult(Load<EmiLockInfo>(LockKey));
    public Task SaveCurrentEmiLockInfoAsync(EmiLockInfo info) => Save(LockKey, info);
    /// <summary>
    /// Saving null removes the key, so a later Get returns null.
    /// </summary>
    public Task ClearCurrentEmiLockInfoAsync() => Save<object>(LockKey, null);

    /// <summary>
    /// Always saves a debug record of the attempt, including the failure reason, and returns
    /// whether the policy was actually set.
    /// </summary>
    public async Task<bool> ConfigureFrpPolicyAsync(string frpUserId, string? recoveryEmail, string? retailerName)
    {
        var info = new FrpDebugInfo
        {
            FrpUserId = frpUserId?.Trim() ?? "",
            RecoveryEmail = recoveryEmail?.Trim() ?? "",
            RetailerName = retailerName?.Trim() ?? "",
            ConfiguredAtUtc = DateTime.UtcNow,
        };

        // A missing id or Android below 11 skips the policy call and leaves IsConfigured false.
        if (string.IsNullOrWhiteSpace(info.FrpUserId))
            info.LastResultMessage = "FRP user id is missing.";
        else if (Build.VERSION.SdkInt < BuildVersionCodes.R)
            info.LastResultMessage = "FRP policy needs Android 11 or later.";
        else
        {
            try
            {
                var policy = new FactoryResetProtectionPolicy.Builder()
                    .SetFactoryResetProtectionAccounts(new List<string> { info.FrpUserId })
                    .SetFactoryResetProtectionEnabled(true)
                    .Build();
                (_dpm ?? throw new InvalidOperationException("No device policy service")).SetFactoryResetProtectionPolicy(_admin, policy);
                info.IsConfigured = true;
                info.LastResultMessage = "FRP policy applied.";
            }
            catch (Exception ex)
            {
                DebugLogger.Log(ex, "FRP policy failed");
                info.LastResultMessage = $"FRP policy failed: {ex.Message}";
            }
        }

        await Save(FrpKey, info);
        return info.IsConfigured;
    }

    public async Task<bool> ClearFrpPolicyAsync()
    {
        var cleared = await Policy("Clear FRP policy", dpm => dpm.SetFactoryResetProtectionPolicy(_admin, null));
        // The stored record is updated only when clearing succeeded and a record already exists.
        if (cleared && Load<FrpDebugInfo>(FrpKey) is { } info)
        {
            info.IsConfigured = false;
            info.LastResultMessage = "FRP policy cleared.";
            await Save(FrpKey, info);
        }

        return cleared;
    }

    public Task<FrpDebugInfo?> GetFrpDebugInfoAsync() => Task.FromResult(Load<FrpDebugInfo>(FrpKey));

    public Task SaveEnrollmentInfoAsync(EnrollmentInfo info) => Save(EnrollmentKey, info);
    public Task<EnrollmentInfo?> GetEnrollmentInfoAsync() => Task.FromResult(Load<EnrollmentInfo>(EnrollmentKey));
    public Task ClearEnrollmentInfoAsync() => Save<object>(EnrollmentKey, null);

    /// <summary>
    /// Formats "DEV-" plus 32 hex digits, keeps the first 16 characters and upper-cases them, so
    /// the result is "DEV-" followed by 12 hex digits.
    /// </summary>
    public Task<string> GenerateDeviceEnrollmentIdAsync()
        => Task.FromResult($"DEV-{Guid.NewGuid():N}"[..16].ToUpperInvariant());

    public Task SaveMockRestoreStateAsync(RestoreState state) => Save(RestoreKey, state);
    public Task<RestoreState?> GetMockRestoreStateAsync() => Task.FromResult(Load<RestoreState>(RestoreKey));
    public Task ClearMockRestoreStateAsync() => Save<object>(RestoreKey, null);

    /// <summary>
    /// A state that was not found returns false with no change. Otherwise every step runs even if
    /// an earlier one fails, and the result is true only if all steps succeed.
    /// </summary>
    public async Task<bool> ApplyRestoreStateAsync(RestoreState state)
    {
        if (!state.Found)
            return false;

        var r = state.Restrictions;
        var results = new List<bool>
        {
            await SetCameraDisabledAsync(r.CameraDisabled),
            await SetScreenCaptureDisabledAsync(r.ScreenCaptureDisabled),
            await SetFactoryResetBlockedAsync(r.FactoryResetBlocked),
            await SetSafeBootBlockedAsync(r.SafeBootBlocked),
            await SetDebuggingFeaturesBlockedAsync(r.DebuggingBlocked),
            r.LockTaskMode ? await EnableEmiLockModeAsync() : await DisableEmiLockModeAsync(),
        };

        // FRP and EMI lock steps are added only when the state carries an FRP user id or asks for
        // a lock with lock details.
        if (!string.IsNullOrWhiteSpace(state.Frp.FrpUserId))
            results.Add(await ConfigureFrpPolicyAsync(state.Frp.FrpUserId, state.Frp.RecoveryEmail, state.Frp.RetailerName));
        if (state.ShouldLockDevice && state.EmiLockInfo is not null)
            results.Add(await ApplyEmiRestrictionsAsync(state.EmiLockInfo));

        return results.All(ok => ok);
    }

    public Task<List<ManagedAppInfo>> GetInstalledAppsAsync()
    {
        try
        {
            var pm = _context.PackageManager ?? throw new InvalidOperationException("No package manager");
            // Sorted by label ignoring case; any exception yields an empty list rather than a
            // partial one.
            return Task.FromResult(pm.GetInstalledApplications(PackageInfoFlags.MetaData)
                .Select(a => new ManagedAppInfo
                {
                    AppName = pm.GetApplicationLabel(a),
                    PackageName = a.PackageName ?? "",
                    IsSystemApp = (a.Flags & ApplicationInfoFlags.System) != 0,
                })
                .OrderBy(a => a.AppName, StringComparer.OrdinalIgnoreCase)
                .ToList());
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "Installed apps could not be read");
            return Task.FromResult(new List<ManagedAppInfo>());
        }
    }

    /// <summary>
    /// Returns the manager's own success flag; a missing manager or an exception gives false.
    /// </summary>
    public Task<bool> HideAppAsync(string packageName, bool hidden)
        => Task.FromResult(Try(() => _dpm?.SetApplicationHidden(_admin, packageName, hidden) == true));

    /// <summary>
    /// SetPackagesSuspended returns the packages it could not change, so an empty array means
    /// success.
    /// </summary>
    public Task<bool> SuspendAppAsync(string packageName, bool suspended)
        => Task.FromResult(Try(() => _dpm?.SetPackagesSuspended(_admin, new[] { packageName }, suspended).Length == 0));

    public Task<DeviceLocationInfo?> GetLastKnownLocationAsync()
    {
        try
        {
            var manager = _context.GetSystemService(Context.LocationService) as LocationManager
                ?? throw new InvalidOperationException("No location service");
            // Asks each provider for its cached fix and keeps the newest by Time. If none is
            // cached, the result has Success false and an explanatory message.
            var location = new[] { LocationManager.GpsProvider, LocationManager.NetworkProvider, LocationManager.FusedProvider, LocationManager.PassiveProvider }
                .Select(manager.GetLastKnownLocation)
                .Where(l => l is not null)
                .MaxBy(l => l!.Time);
            // Location.Time is milliseconds since the Unix epoch, so it converts directly to a UTC
            // timestamp.
            return Task.FromResult<DeviceLocationInfo?>(location is null
                ? new DeviceLocationInfo { Message = "No last known location." }
                : new DeviceLocationInfo
                {
                    Success = true,
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    AccuracyMeters = location.Accuracy,
                    TimestampUtc = DateTimeOffset.FromUnixTimeMilliseconds(location.Time).UtcDateTime,
                    Provider = location.Provider ?? "",
                    Message = "OK",
                });
        }
        catch (Exception ex)
        {
            return Task.FromResult<DeviceLocationInfo?>(new DeviceLocationInfo { Message = $"Location unavailable: {ex.Message}" });
        }
    }

    public Task<bool> ShowEmiReminderNowAsync(EmiReminderInfo reminder)
        => Run("Show reminder", () => _context.SendBroadcast(BuildReminderIntent(reminder)));

    /// <summary>
    /// The alarm targets the same receiver as ShowEmiReminderNowAsync. On API 23 and later it may
    /// fire while the device is idle.
    /// </summary>
    public Task<bool> ScheduleTestReminderAsync(EmiReminderInfo reminder, int delayMinutes) => Run("Schedule reminder", () =>
    {
        var alarms = _context.GetSystemService(Context.AlarmService) as AlarmManager
            ?? throw new InvalidOperationException("No alarm service");
        var operation = PendingIntent.GetBroadcast(_context, ReminderRequestCode, BuildReminderIntent(reminder),
            PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable) ?? throw new InvalidOperationException("No pending intent");
        // A negative delay is clamped to zero; for example, a delay of 5 gives now plus 300,000
        // ms.
        var triggerAt = DateTimeOffset.UtcNow.AddMinutes(Math.Max(0, delayMinutes)).ToUnixTimeMilliseconds();
        if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            alarms.SetAndAllowWhileIdle(AlarmType.RtcWakeup, triggerAt, operation);
        else
            alarms.Set(AlarmType.RtcWakeup, triggerAt, operation);
    });

    /// <summary>
    /// Build fields are always filled. If a later read throws, the fields set before it remain and
    /// the rest keep their defaults. Location is added afterwards in every case.
    /// </summary>
    public async Task<DeviceTelemetryInfo?> GetDeviceTelemetryAsync()
    {
        var info = new DeviceTelemetryInfo
        {
            Manufacturer = Build.Manufacturer ?? "",
            Model = Build.Model ?? "",
            AndroidVersion = Build.VERSION.Release ?? "",
        };
        try
        {
            if (_context.GetSystemService(Context.BatteryService) is BatteryManager battery)
            {
                info.BatteryPercent = battery.GetIntProperty((int)BatteryProperty.Capacity);
                info.IsCharging = battery.IsCharging;
            }

            var connectivity = _context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            var caps = connectivity?.GetNetworkCapabilities(connectivity.ActiveNetwork);
            info.IsWifiConnected = caps?.HasTransport(TransportType.Wifi) == true;
            // Wi-Fi takes precedence over cellular when both transports are present; no active
            // network gives "None".
            info.NetworkType = caps is null ? "None"
                : info.IsWifiConnected ? "WiFi"
                : caps.HasTransport(TransportType.Cellular) ? "Cellular"
                : caps.HasTransport(TransportType.Ethernet) ? "Ethernet"
                : "Other";

            var telephony = _context.GetSystemService(Context.TelephonyService) as TelephonyManager;
            // The network operator name is preferred, then the SIM operator name, then an empty
            // string.
            info.CarrierName = new[] { telephony?.NetworkOperatorName, telephony?.SimOperatorName }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
            // Phone number and SIM count are read only with a phone permission; otherwise they
            // keep their defaults.
            if (HasPermission("android.permission.READ_PHONE_STATE") || HasPermission("android.permission.READ_PHONE_NUMBERS"))
            {
                info.PhoneNumber = Try(() => telephony?.Line1Number ?? "", "");
                info.SimCount = Try(() => SubscriptionManager.From(_context)?.ActiveSubscriptionInfoList?.Count ?? 0, 0);
            }

            info.AndroidId = Settings.Secure.GetString(_context.ContentResolver, Settings.Secure.AndroidId) ?? "";
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, "Telemetry could not be read completely");
        }

        info.Location = await GetLastKnownLocationAsync();
        return info;
    }

    public Task<bool> OpenExactAlarmSettingsAsync() => Run("Exact alarm settings", () => _context.StartActivity(
        new Intent(Settings.ActionRequestScheduleExactAlarm, global::Android.Net.Uri.Parse($"package:{PackageName}")).AddFlags(ActivityFlags.NewTask)));

    /// <summary>
    /// Only a device owner can grant permissions; POST_NOTIFICATIONS is added on Android 13 and
    /// later.
    /// </summary>
    public Task<bool> EnsureCoreRuntimePermissionsAsync()
    {
        if (_dpm is null || !IsDeviceOwner())
            return Task.FromResult(false);

        var permissions = Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu
            ? CorePermissions.Append("android.permission.POST_NOTIFICATIONS")
            : CorePermissions;
        // ToList forces every grant to run even after one fails, before All checks the results.
        var granted = permissions
            .Select(p => Try(() => _dpm.SetPermissionGrantState(_admin, PackageName, p, PermissionGrantState.Granted)))
            .ToList();
        return Task.FromResult(granted.All(ok => ok));
    }

    public async Task<string> GetDeviceSummaryAsync()
    {
        var enrollment = await GetEnrollmentInfoAsync();
        var lockInfo = await GetCurrentEmiLockInfoAsync();
        var users = _context.GetSystemService(Context.UserService) as UserManager;
        // A restriction is listed when the user manager reports it set; one whose read throws is
        // left out.
        var restrictions = SummaryRestrictions.Where(r => Try(() => users?.HasUserRestriction(r.Key) == true)).Select(r => r.Label).ToList();
        if (Try(() => _dpm?.GetCameraDisabled(_admin) == true))
            restrictions.Add("camera disabled");
        if (Try(() => _dpm?.GetScreenCaptureDisabled(_admin) == true))
            restrictions.Add("screen capture disabled");

        // Lock mode reports whether lock task is permitted for this package, not whether the
        // screen is pinned.
        return string.Join('\n',
            $"Device admin active: {(IsAdminActive() ? "Yes" : "No")}",
            $"Device owner: {(IsDeviceOwner() ? "Yes" : "No")}",
            $"Enrollment: {(string.IsNullOrWhiteSpace(enrollment?.DeviceEnrollmentId) ? "not enrolled" : enrollment.DeviceEnrollmentId)}",
            lockInfo?.IsLocked == true
                ? $"EMI lock: Locked (₹ {lockInfo.EmiAmount:N0} due {lockInfo.DueDateText})"
                : "EMI lock: Not locked",
            $"Lock mode: {(Try(() => _dpm?.IsLockTaskPermitted(PackageName) == true) ? "On" : "Off")}",
            $"Restrictions: {(restrictions.Count == 0 ? "none" : string.Join(", ", restrictions))}");
    }

    private Intent BuildReminderIntent(EmiReminderInfo reminder)
    {
        // Without a message, one is built from the amount and due date. With an empty due date, "
        // ." collapses to ".", giving for example "Your EMI of ₹ 2,000 is due."
        var message = !string.IsNullOrWhiteSpace(reminder.Message)
            ? reminder.Message
            : $"Your EMI of ₹ {reminder.EmiAmount:N0} is due {reminder.DueDateText}.".Replace(" .", ".");
        var intent = new Intent(_context, typeof(EmiReminderReceiver));
        intent.PutExtra("title", string.IsNullOrWhiteSpace(reminder.Title) ? "EMI Reminder" : reminder.Title);
        intent.PutExtra("message", message);
        intent.PutExtra("retailerPhone", reminder.RetailerPhone ?? "");
        return intent;
    }

    /// <summary>
    /// Creates the reminder receiver's channel first, because the notification posts to that
    /// channel on Android 8 and later.
    /// </summary>
    private void ShowRebootWarning(string message, int delaySeconds) => Try(() =>
    {
        EmiReminderReceiver.CreateChannelIfNeeded(_context);
        var notification = new NotificationCompat.Builder(_context, EmiReminderReceiver.ChannelId)
            .SetSmallIcon(global::Android.Resource.Drawable.IcDialogInfo)
            ?.SetContentTitle($"Device restarts in {Math.Max(0, delaySeconds)} s")
            ?.SetContentText(message)
            ?.SetPriority(NotificationCompat.PriorityHigh)
            ?.Build();
        NotificationManagerCompat.From(_context)?.Notify(RebootNotificationId, notification);
        return true;
    });

    private bool HasPermission(string permission)
        => Try(() => _context.CheckSelfPermission(permission) == Permission.Granted);

    private Task<bool> SetRestriction(string key, bool enabled) => Policy(key, dpm =>
    {
        if (enabled)
            dpm.AddUserRestriction(_admin, key);
        else
            dpm.ClearUserRestriction(_admin, key);
    });

    /// <summary>
    /// A missing manager throws inside Run, so callers get false plus a log entry.
    /// </summary>
    private Task<bool> Policy(string what, Action<DevicePolicyManager> change)
        => Run(what, () => change(_dpm ?? throw new InvalidOperationException("No device policy service")));

    /// <summary>
    /// Runs synchronously; the returned task is already complete.
    /// </summary>
    private static Task<bool> Run(string what, Action action)
    {
        try
        {
            action();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            DebugLogger.Log(ex, $"{what} failed");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Any exception returns the fallback, which for bool defaults to false.
    /// </summary>
    private static T Try<T>(Func<T> read, T fallback = default!)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }

    private ISharedPreferences? Prefs => _context.GetSharedPreferences(PrefsName, FileCreationMode.Private);

    /// <summary>
    /// A missing, blank or unparseable value returns null; only JsonException is caught here.
    /// </summary>
    private T? Load<T>(string key) where T : class
    {
        var json = Prefs?.GetString(key, null);
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException ex)
        {
            DebugLogger.Log(ex, $"Stored {key} could not be read");
            return null;
        }
    }

    /// <summary>
    /// Apply writes to disk asynchronously; the returned task is already complete and does not wait
    /// for the write.
    /// </summary>
    private Task Save<T>(string key, T? value) where T : class
    {
        var editor = Prefs?.Edit();
        if (value is null)
            editor?.Remove(key);
        else
            editor?.PutString(key, JsonSerializer.Serialize(value));
        editor?.Apply();
        return Task.CompletedTask;
    }
}
