/*
 * Keeps the most recent FCM token in private shared preferences, together with its UTC save time
 * in round-trip "O" format; Get returns null when nothing has been saved.
 */
using Android.Content;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public static class PushTokenLocalStore
{
    private const string PrefName = "emm_dpc_push";
    private const string TokenKey = "fcm_token";
    private const string UpdatedAtKey = "fcm_token_updated_at_utc";

    public static void Save(Context context, string token)
    {
        var prefs = context.GetSharedPreferences(PrefName, FileCreationMode.Private);
        // Apply writes to disk asynchronously, but the in-memory preferences update at once, so a
        // Get in the same process sees the new token.
        prefs?.Edit()
            ?.PutString(TokenKey, token)
            ?.PutString(UpdatedAtKey, DateTime.UtcNow.ToString("O"))
            ?.Apply();
    }

    public static string? Get(Context context)
    {
        var prefs = context.GetSharedPreferences(PrefName, FileCreationMode.Private);
        return prefs?.GetString(TokenKey, null);
    }
}
