// Stand-in for Mono.Android's Android.Manifest.Permission and Android.Resource.Drawable constants.
namespace Android;

public sealed class Manifest : Java.Lang.Object
{
    public sealed class Permission : Java.Lang.Object
    {
        public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
        public const string ReadPhoneNumbers = "android.permission.READ_PHONE_NUMBERS";
    }
}

public sealed class Resource : Java.Lang.Object
{
    public sealed class Drawable : Java.Lang.Object
    {
        public const int StatSysPhoneCall = 17301636;
        public const int IcDialogInfo = 17301659;
    }
}
