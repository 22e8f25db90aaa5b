// Stands in for Mono.Android's Android.App.Admin device-policy types (DevicePolicyManager, DeviceAdminReceiver, FRP policy).
using Android.Content;
using AndroidStandIn;

namespace Android.App.Admin;

public class DevicePolicyManager : Java.Lang.Object
{
    public const string ExtraProvisioningAdminExtrasBundle = "android.app.extra.PROVISIONING_ADMIN_EXTRAS_BUNDLE";
    public const string ActionProfileProvisioningComplete = "android.app.action.PROFILE_PROVISIONING_COMPLETE";
    public const string ActionAddDeviceAdmin = "android.app.action.ADD_DEVICE_ADMIN";
    public const string ExtraDeviceAdmin = "android.app.extra.DEVICE_ADMIN";
    public const string ExtraAddExplanation = "android.app.extra.ADD_EXPLANATION";

    private readonly Context _context;

    internal DevicePolicyManager(Context context) => _context = context;

    private static PolicyState P => SystemState.Policy;

    public virtual bool IsAdminActive(ComponentName admin) => SystemState.ActiveAdmins.Contains(admin.FlattenToString() ?? "");

    public virtual bool IsDeviceOwnerApp(string? packageName)
        => packageName is not null && packageName == SystemState.DeviceOwnerPackage;

    private void RequireAdmin(ComponentName? admin)
    {
        if (admin is null || admin.PackageName != _context.PackageName || !IsAdminActive(admin))
            throw new Java.Lang.SecurityException($"No active admin {admin?.FlattenToString()}");
    }

    private void RequireOwner(ComponentName? admin)
    {
        RequireAdmin(admin);
        if (!IsDeviceOwnerApp(admin!.PackageName))
            throw new Java.Lang.SecurityException($"Admin {admin.FlattenToString()} does not own the device");
    }

    /// <summary>
    /// Passes whenever any active admin from this package exists, while Android also requires that
    /// admin to declare the force-lock policy, which nothing here checks.
    /// </summary>
    public virtual void LockNow()
    {
        if (!SystemState.ActiveAdmins.Any(a => a.StartsWith(_context.PackageName + "/", StringComparison.Ordinal)))
            throw new Java.Lang.SecurityException("No active admin owned by uid");
        SystemState.LockNowCount++;
    }

    /// <summary>
    /// Only counts the call, while Android really restarts the device and throws
    /// IllegalStateException during an ongoing call, a check this stub never makes.
    /// </summary>
    public virtual void Reboot(ComponentName admin) { RequireOwner(admin); SystemState.RebootCount++; }

    public virtual void SetCameraDisabled(ComponentName admin, bool disabled) { RequireAdmin(admin); P.CameraDisabled = disabled; }
    /// <summary>
    /// Ignores the admin argument and returns the one stored flag, while Android returns that
    /// admin's own setting when an admin is given and aggregates across admins only for null.
    /// </summary>
    public virtual bool GetCameraDisabled(ComponentName? admin) => P.CameraDisabled;

    public virtual void SetScreenCaptureDisabled(ComponentName admin, bool disabled) { RequireOwner(admin); P.ScreenCaptureDisabled = disabled; }
    public virtual bool GetScreenCaptureDisabled(ComponentName? admin) => P.ScreenCaptureDisabled;

    public virtual void AddUserRestriction(ComponentName admin, string? key) { RequireOwner(admin); if (key is not null) P.UserRestrictions.Add(key); }
    public virtual void ClearUserRestriction(ComponentName admin, string? key) { RequireOwner(admin); if (key is not null) P.UserRestrictions.Remove(key); }

    public virtual void SetLockTaskPackages(ComponentName admin, string[] packages) { RequireOwner(admin); P.LockTaskPackages = packages.ToArray(); }
    public virtual bool IsLockTaskPermitted(string? pkg) => P.LockTaskPackages.Contains(pkg);

    /// <summary>
    /// Always returns true, while Android returns false when disabling the status bar fails, for
    /// example with a secure lock screen set.
    /// </summary>
    public virtual bool SetStatusBarDisabled(ComponentName admin, bool disabled) { RequireOwner(admin); P.StatusBarDisabled = disabled; return true; }

    public virtual void SetDeviceOwnerLockScreenInfo(ComponentName admin, string? info)
    {
        RequireOwner(admin);
        P.LockScreenInfo = string.IsNullOrEmpty(info) ? null : info;
    }

    public virtual void SetKeyguardDisabledFeatures(ComponentName admin, KeyguardDisabledFeatures which) { RequireAdmin(admin); P.KeyguardDisabledFeatures = which; }

    public virtual void SetPasswordQuality(ComponentName admin, PasswordQuality quality) { RequireAdmin(admin); P.PasswordQuality = quality; }

    public virtual void SetFactoryResetProtectionPolicy(ComponentName admin, FactoryResetProtectionPolicy? policy) { RequireOwner(admin); P.FrpPolicy = policy; }

    private bool CanTarget(string? packageName) => packageName != _context.PackageName && SystemState.IsInstalled(_context, packageName);

    public virtual bool SetApplicationHidden(ComponentName admin, string? packageName, bool hidden)
    {
        RequireOwner(admin);
        if (!CanTarget(packageName))
            return false;
        if (hidden) P.HiddenPackages.Add(packageName!); else P.HiddenPackages.Remove(packageName!);
        return true;
    }

    public virtual bool IsApplicationHidden(ComponentName admin, string? packageName) { RequireOwner(admin); return P.HiddenPackages.Contains(packageName ?? ""); }

    public virtual string[] SetPackagesSuspended(ComponentName admin, string[] packageNames, bool suspended)
    {
        RequireOwner(admin);
        var failed = packageNames.Where(p => !CanTarget(p)).ToArray();
        foreach (var p in packageNames.Except(failed))
            if (suspended) P.SuspendedPackages.Add(p); else P.SuspendedPackages.Remove(p);
        return failed;
    }

    public virtual bool IsPackageSuspended(ComponentName admin, string? packageName) { RequireOwner(admin); return P.SuspendedPackages.Contains(packageName ?? ""); }

    public virtual bool SetPermissionGrantState(ComponentName admin, string packageName, string permission, PermissionGrantState grantState)
    {
        RequireOwner(admin);
        if (!SystemState.IsInstalled(_context, packageName))
            return false;
        P.GrantStates[$"{packageName}:{permission}"] = grantState;
        if (packageName == _context.PackageName)
        {
            if (grantState == PermissionGrantState.Granted) Device.GrantedPermissions.Add(permission);
            else if (grantState == PermissionGrantState.Denied) Device.GrantedPermissions.Remove(permission);
        }
        return true;
    }

    public virtual void ClearDeviceOwnerApp(string? packageName)
    {
        if (packageName is null || packageName != _context.PackageName || !IsDeviceOwnerApp(packageName))
            throw new Java.Lang.SecurityException($"clearDeviceOwner can only be called by the device owner ({packageName})");
        SystemState.DeviceOwnerPackage = null;
        SystemState.ActiveAdmins.RemoveWhere(a => a.StartsWith(packageName + "/", StringComparison.Ordinal));
        SystemState.Policy = new();
    }
}

public class DeviceAdminReceiver : BroadcastReceiver
{
    public const string ActionDeviceAdminEnabled = "android.app.action.DEVICE_ADMIN_ENABLED";

    /// <summary>
    /// Dispatches only the enabled and provisioning-complete actions, while Android's receiver also
    /// routes the disable, password and other admin broadcasts to their callbacks.
    /// </summary>
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null || intent is null)
            return;
        if (intent.Action == ActionDeviceAdminEnabled)
            OnEnabled(context, intent);
        else if (intent.Action == DevicePolicyManager.ActionProfileProvisioningComplete)
            OnProfileProvisioningComplete(context, intent);
    }

    public virtual void OnEnabled(Context context, Intent intent) { }

    public virtual void OnProfileProvisioningComplete(Context context, Intent intent) { }
}

public sealed class FactoryResetProtectionPolicy : Java.Lang.Object
{
    private FactoryResetProtectionPolicy(IList<string> accounts, bool enabled)
    {
        FactoryResetProtectionAccounts = accounts;
        IsFactoryResetProtectionEnabled = enabled;
    }

    public IList<string> FactoryResetProtectionAccounts { get; }
    public bool IsFactoryResetProtectionEnabled { get; }

    public sealed class Builder : Java.Lang.Object
    {
        private List<string> _accounts = new();
        private bool _enabled = true;

        public Builder SetFactoryResetProtectionAccounts(IList<string> factoryResetProtectionAccounts) { _accounts = factoryResetProtectionAccounts.ToList(); return this; }
        public Builder SetFactoryResetProtectionEnabled(bool factoryResetProtectionEnabled) { _enabled = factoryResetProtectionEnabled; return this; }
        public FactoryResetProtectionPolicy Build() => new(_accounts.AsReadOnly(), _enabled);
    }
}

public enum PasswordQuality { Unspecified = 0 }

public enum PermissionGrantState { Granted = 1, Denied = 2 }

[Flags]
public enum KeyguardDisabledFeatures { None = 0, SecureNotifications = 4, UnredactedNotifications = 8 }
