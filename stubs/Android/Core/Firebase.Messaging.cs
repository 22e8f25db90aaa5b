// Stand-in for the Firebase Messaging binding: the device's push token, the messaging service base and remote messages.
using Android.Content;
using Android.OS;
using AndroidStandIn;

namespace Firebase.Messaging;

public class FirebaseMessaging : Java.Lang.Object
{
    private FirebaseMessaging() { }
    public static FirebaseMessaging Instance => FirebaseApp.Instance.Options is not null ? new() : throw new Java.Lang.IllegalStateException("FirebaseApp has no options");
    /// <summary>
    /// Completes at once with the device token; the real call fetches it asynchronously and can
    /// fail.
    /// </summary>
    public virtual Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.CompletedTask(new Java.Lang.String(Device.PushToken()), null);
}

public class FirebaseMessagingService : Android.App.Service
{
    public sealed override IBinder? OnBind(Intent? intent) => null;
    public virtual void OnNewToken(string token) { }
    public virtual void OnMessageReceived(RemoteMessage message) { }
}

public class RemoteMessage : Java.Lang.Object
{
    internal RemoteMessage(IDictionary<string, string> data) => Data = data;
    public IDictionary<string, string> Data { get; }
}
