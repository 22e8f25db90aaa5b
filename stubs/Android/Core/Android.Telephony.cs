// Stand-in for Mono.Android's Android.Telephony types: the SIM cards and SMS messages are device state the host sets.
using Android.Content;
using AndroidStandIn;

namespace Android.Telephony;

public class TelephonyManager : Java.Lang.Object
{
    internal TelephonyManager() { }
    private static SimCard? Sim => Device.Sims.FirstOrDefault();

    internal static void RequirePhoneState(string what, params string[] alternatives)
    {
        if (!alternatives.Append(Manifest.Permission.ReadPhoneState).Any(Device.GrantedPermissions.Contains))
            throw new Java.Lang.SecurityException($"{what}: The user {Device.PackageName} does not have android.permission.READ_PHONE_STATE.");
    }

    public virtual string? NetworkOperatorName => Device.NetworkOperatorName ?? Sim?.CarrierName ?? "";
    public virtual string? SimOperatorName => Sim?.CarrierName ?? "";
    public virtual string? SimOperator => Sim?.Operator ?? "";
    public virtual string? SimCountryIso => Sim?.CountryIso ?? "";

    public virtual string? Line1Number
    {
        // READ_SMS and carrier privileges, which Android also accepts for this call, are not
        // checked.
        get { RequirePhoneState("getLine1NumberForDisplay", Manifest.Permission.ReadPhoneNumbers); return Sim?.Number; }
    }

    public virtual string? SimSerialNumber
    {
        // Only READ_PHONE_STATE is checked. Android 10 and later deny this to ordinary apps even
        // when they hold it.
        get { RequirePhoneState("getIccSerialNumber"); return Sim?.IccId; }
    }
}

public class SubscriptionManager : Java.Lang.Object
{
    private SubscriptionManager() { }
    public static SubscriptionManager? From(Context? context) => new();

    public virtual IList<SubscriptionInfo>? ActiveSubscriptionInfoList
    {
        get
        {
            TelephonyManager.RequirePhoneState("getActiveSubscriptionInfoList");
            return Device.Sims.Select(s => new SubscriptionInfo(s)).ToList();
        }
    }
}

public class SubscriptionInfo : Java.Lang.Object
{
    private readonly SimCard _sim;
    internal SubscriptionInfo(SimCard sim) => _sim = sim;
    public virtual string? Number => _sim.Number;
    public string? CarrierName => _sim.CarrierName;
    public string? DisplayName => _sim.DisplayName ?? _sim.CarrierName;
    public virtual string? IccId => _sim.IccId;
    public virtual int SubscriptionId => _sim.SubscriptionId;
    public virtual int SimSlotIndex => _sim.SlotIndex;
}

public class SmsMessage : Java.Lang.Object
{
    internal SmsMessage(string? originatingAddress, string? messageBody)
    {
        OriginatingAddress = originatingAddress;
        MessageBody = messageBody;
    }

    public virtual string? OriginatingAddress { get; }
    public virtual string? MessageBody { get; }
}
