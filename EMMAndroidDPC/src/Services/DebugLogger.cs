/*
 * Sends messages to Android's log under one fixed tag, plain ones at info level and exception ones
 * at error level.
 */
namespace EMM.AndroidDPC.Services;

public static class DebugLogger
{
    private const string Tag = "EMM_DPC";

    public static void Log(string message) => global::Android.Util.Log.Info(Tag, message);

    public static void Log(Exception ex, string message) => global::Android.Util.Log.Error(Tag, $"{message}: {ex}");
}
