// Stand-in for Mono.Android's Android.Util types: Log (lines kept for the host, nothing written), display metrics and dimensions.
using AndroidStandIn;

namespace Android.Util;

public enum ComplexUnitType { Px = 0, Dip = 1 }

public class DisplayMetrics : Java.Lang.Object
{
    /// <summary>
    /// Every instance starts with a fixed density of 2.625, whereas Android reports the real
    /// display's density.
    /// </summary>
    public float Density { get; set; } = 2.625f;
}

public class TypedValue : Java.Lang.Object
{
    public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics? metrics)
        => unit == ComplexUnitType.Px ? value : value * metrics!.Density;
}

public sealed class Log : Java.Lang.Object
{
    public static int Info(string? tag, string msg) => Device.AddLog('I', tag, msg);
    public static int Warn(string? tag, string msg) => Device.AddLog('W', tag, msg);
    public static int Error(string? tag, string msg) => Device.AddLog('E', tag, msg);
}

public class AndroidRuntimeException(string? message) : Java.Lang.RuntimeException(message);
