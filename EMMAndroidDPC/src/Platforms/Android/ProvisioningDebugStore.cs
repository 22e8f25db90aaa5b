/*
 * Writes a JSON snapshot of a provisioning extras bundle to a private preferences file under one
 * fixed key. The snapshot holds the bundle's values, a source label and the save time. Each save
 * replaces the previous snapshot.
 */
using System.Text.Json;
using Android.Content;
using Android.OS;
using EMM.AndroidDPC.Services;

namespace EMM.AndroidDPC.Platforms.Android;

public static class ProvisioningDebugStore
{
    private const string PrefsName = "emm_provisioning_debug";
    private const string JsonKey = "admin_extras_json";

    // Keeps a debug copy of the provisioning admin extras; the working copy is the admin receiver's.
    public static void Save(Context context, string source, PersistableBundle bundle)
    {
        var extras = new Dictionary<string, string?>();
        foreach (var key in bundle.KeySet() ?? Array.Empty<string>())
        {
            // A value that is not a string falls back to its ToString text, so numbers and
            // booleans keep a readable form. A key whose value is null is stored as null.
            extras[key] = bundle.GetString(key) ?? bundle.Get(key)?.ToString();
        }

        var json = JsonSerializer.Serialize(new { source, savedAtUtc = DateTime.UtcNow, extras });
        context.GetSharedPreferences(PrefsName, FileCreationMode.Private)
            ?.Edit()
            ?.PutString(JsonKey, json)
            ?.Apply();

        DebugLogger.Log($"Provisioning extras saved from {source}: {string.Join(", ", extras.Keys)}");
    }
}
