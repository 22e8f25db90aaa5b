// Stand-in for the Firebase binding's FirebaseApp and FirebaseOptions (set up once per process, like the app's own statics; no generated config resources).
using Android.Content;
using AndroidStandIn;

namespace Firebase;

public class FirebaseApp : Java.Lang.Object
{
    private static readonly object _gate = new();
    private static FirebaseApp? _default;
    private FirebaseApp(FirebaseOptions options) => Options = options;
    public FirebaseOptions Options { get; }

    public static FirebaseApp Instance => _default ?? throw new Java.Lang.IllegalStateException(
        $"Default FirebaseApp is not initialized in this process {Device.PackageName}. Make sure to call FirebaseApp.initializeApp(Context) first.");

    /// <summary>
    /// Never reads options from resources, so it creates no app. It returns the existing default,
    /// or logs a warning and gives null, where the real call builds the default app from generated
    /// resources.
    /// </summary>
    public static FirebaseApp? InitializeApp(Context context)
    {
        lock (_gate)
        {
            if (_default is null)
                Device.AddLog('W', "FirebaseApp", "Default FirebaseApp failed to initialize because no default options were found.");
            return _default;
        }
    }

    public static FirebaseApp InitializeApp(Context context, FirebaseOptions options)
    {
        lock (_gate)
        {
            if (_default is not null)
                throw new Java.Lang.IllegalStateException("FirebaseApp name [DEFAULT] already exists!");
            return _default = new FirebaseApp(options);
        }
    }
}

public sealed class FirebaseOptions : Java.Lang.Object
{
    private FirebaseOptions() { }
    public string ApiKey { get; private set; } = "";
    public string ApplicationId { get; private set; } = "";
    public string? GcmSenderId { get; private set; }
    public string? ProjectId { get; private set; }
    public string? StorageBucket { get; private set; }

    public sealed class Builder : Java.Lang.Object
    {
        private readonly FirebaseOptions _o = new();
        public Builder() { }
        public Builder SetApiKey(string apiKey) { _o.ApiKey = apiKey; return this; }
        public Builder SetApplicationId(string applicationId) { _o.ApplicationId = applicationId; return this; }
        public Builder SetGcmSenderId(string? gcmSenderId) { _o.GcmSenderId = gcmSenderId; return this; }
        public Builder SetProjectId(string? projectId) { _o.ProjectId = projectId; return this; }
        public Builder SetStorageBucket(string? storageBucket) { _o.StorageBucket = storageBucket; return this; }
        public FirebaseOptions Build() => (FirebaseOptions)_o.MemberwiseClone();
    }
}
