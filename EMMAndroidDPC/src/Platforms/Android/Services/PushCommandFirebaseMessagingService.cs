/*
 * Handles FCM events for the app. A new token is cached through PushTokenLocalStore and passed to
 * BackgroundCommandDispatcher in the background. A data message makes sure Firebase and the
 * keep-alive service are running, reads an optional commandType value, and triggers one command
 * poll tagged with it, so the commands themselves come from the poll, not from the push.
 */
using Android.App;
using EMM.AndroidDPC.Services;
using Firebase.Messaging;

namespace EMM.AndroidDPC.Platforms.Android.Services;

[Service(
    Name = "com.velreria.dpc.PushCommandFirebaseMessagingService",
    Exported = false,
    DirectBootAware = true)]
[IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
public class PushCommandFirebaseMessagingService : FirebaseMessagingService
{
    public override void OnNewToken(string token)
    {
        base.OnNewToken(token);
        // Blank tokens are neither stored nor forwarded.
        if (string.IsNullOrWhiteSpace(token))
            return;

        PushTokenLocalStore.Save(this, token);
        // Fire-and-forget, so the callback returns without waiting for the backend.
        _ = Task.Run(() => BackgroundCommandDispatcher.HandleNewTokenAsync(token, "on_new_token"));
    }

    public override void OnMessageReceived(RemoteMessage message)
    {
        base.OnMessageReceived(message);

        // Stays "unknown" when the data has no commandType or it is blank; the value also tags the
        // log on failure.
        string commandType = "unknown";
        try
        {
            FirebaseBootstrapper.EnsureInitialized(this);
            BackgroundCommandDispatcher.EnsureKeepAlive();

            if (message.Data?.TryGetValue("commandType", out var value) == true &&
                !string.IsNullOrWhiteSpace(value))
            {
                commandType = value;
            }

            EMM.AndroidDPC.Services.DebugLogger.Log("FCM command push received. CommandType=" + commandType);
            // The poll is not awaited, so OnMessageReceived returns immediately; its source tag
            // becomes, for example, "fcm:unknown".
            _ = Task.Run(async () => await BackgroundCommandDispatcher.PollAndExecuteOnceAsync("fcm:" + commandType));
        }
        catch (Exception ex)
        {
            EMM.AndroidDPC.Services.DebugLogger.Log(ex, "FCM message handling failed. CommandType=" + commandType);
        }
    }
}
