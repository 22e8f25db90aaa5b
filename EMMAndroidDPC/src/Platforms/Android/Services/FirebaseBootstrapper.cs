/*
 * Initializes Firebase at most once per process, under a lock, so FCM can be used.
 * EnsureInitialized first tries the default InitializeApp(context). When that yields no app, it
 * reads google-services.json from the app assets, picks the client entry whose package name
 * matches this app (or else the first entry), and builds FirebaseOptions from that entry and the
 * project info. The private nested classes mirror that JSON for System.Text.Json. Only one attempt
 * is made: a failure is remembered, and later calls return false without retrying.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public static class FirebaseBootstrapper
{
    private const string AssetName = "google-services.json";
    /// <summary>
    /// Guards both flags, so concurrent callers such as the messaging service and the token sync
    /// cannot initialize twice.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Set before the attempt, so after any failure every later call returns false until the
    /// process restarts.
    /// </summary>
    private static bool _initializationAttempted;
    /// <summary>
    /// Once true, every later call returns true immediately.
    /// </summary>
    private static bool _initialized;

    public static bool EnsureInitialized(global::Android.Content.Context context)
    {
        lock (SyncRoot)
        {
            if (_initialized)
                return true;

            if (_initializationAttempted)
                return false;

            _initializationAttempted = true;

            try
            {
                // Returns null when no default options are available from resources; the asset
                // file is then used instead.
                var existingApp = Firebase.FirebaseApp.InitializeApp(context);
                if (existingApp is not null)
                {
                    _initialized = true;
                    return true;
                }

                // A missing asset is logged and leaves FCM disabled; this counts as the single
                // attempt.
                using var stream = context.Assets?.Open(AssetName);
                if (stream is null)
                {
                    EMM.AndroidDPC.Services.DebugLogger.Log($"Firebase config asset '{AssetName}' not found. FCM will stay disabled until it is added.");
                    return false;
                }

                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                // The JsonPropertyName attributes map the snake_case keys, and case-insensitive
                // matching tolerates differences in key casing.
                var config = JsonSerializer.Deserialize<GoogleServicesConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });

                var packageName = context.PackageName ?? "";
                // The package name match ignores case. With no match the first client is used, and
                // with an empty or null list matchingClient is null, so the completeness check
                // below fails.
                var matchingClient = config?.Client?.FirstOrDefault(x =>
                    string.Equals(x.ClientInfo?.AndroidClientInfo?.PackageName, packageName, StringComparison.OrdinalIgnoreCase))
                    ?? config?.Client?.FirstOrDefault();

                var currentKey = matchingClient?.ApiKey?.FirstOrDefault()?.CurrentKey;
                var mobileAppId = matchingClient?.ClientInfo?.MobilesdkAppId;
                var senderId = config?.ProjectInfo?.ProjectNumber;
                var projectId = config?.ProjectInfo?.ProjectId;
                var storageBucket = config?.ProjectInfo?.StorageBucket;

                // The storage bucket is optional; the key, app id, sender id and project id are
                // all required.
                if (string.IsNullOrWhiteSpace(currentKey) ||
                    string.IsNullOrWhiteSpace(mobileAppId) ||
                    string.IsNullOrWhiteSpace(senderId) ||
                    string.IsNullOrWhiteSpace(projectId))
                {
                    EMM.AndroidDPC.Services.DebugLogger.Log("Firebase config is incomplete. FCM initialization skipped.");
                    return false;
                }

                var builder = new Firebase.FirebaseOptions.Builder()
                    .SetApiKey(currentKey)
                    .SetApplicationId(mobileAppId)
                    .SetGcmSenderId(senderId)
                    .SetProjectId(projectId);

                if (!string.IsNullOrWhiteSpace(storageBucket))
                    builder.SetStorageBucket(storageBucket);

                Firebase.FirebaseApp.InitializeApp(context, builder.Build());
                // Success is judged by whether a default FirebaseApp instance exists after the
                // call.
                _initialized = Firebase.FirebaseApp.Instance is not null;
                if (_initialized)
                    EMM.AndroidDPC.Services.DebugLogger.Log("Firebase initialized from google-services.json asset.");
                return _initialized;
            }
            catch (Exception ex)
            {
                EMM.AndroidDPC.Services.DebugLogger.Log(ex, "Firebase initialization failed");
                return false;
            }
        }
    }

    private sealed class GoogleServicesConfig
    {
        [JsonPropertyName("project_info")]
        public GoogleProjectInfo? ProjectInfo { get; set; }

        [JsonPropertyName("client")]
        public List<GoogleClient>? Client { get; set; }
    }

    private sealed class GoogleProjectInfo
    {
        [JsonPropertyName("project_number")]
        public string ProjectNumber { get; set; } = "";

        [JsonPropertyName("project_id")]
        public string ProjectId { get; set; } = "";

        [JsonPropertyName("storage_bucket")]
        public string StorageBucket { get; set; } = "";
    }

    private sealed class GoogleClient
    {
        [JsonPropertyName("client_info")]
        public GoogleClientInfo? ClientInfo { get; set; }

        [JsonPropertyName("api_key")]
        public List<GoogleApiKey>? ApiKey { get; set; }
    }

    private sealed class GoogleClientInfo
    {
        [JsonPropertyName("mobilesdk_app_id")]
        public string MobilesdkAppId { get; set; } = "";

        [JsonPropertyName("android_client_info")]
        public GoogleAndroidClientInfo? AndroidClientInfo { get; set; }
    }

    private sealed class GoogleAndroidClientInfo
    {
        [JsonPropertyName("package_name")]
        public string PackageName { get; set; } = "";
    }

    private sealed class GoogleApiKey
    {
        [JsonPropertyName("current_key")]
        public string CurrentKey { get; set; } = "";
    }
}
