using EMM.AndroidDPC.Services;

namespace EMM.AndroidDPC.Platforms.Android.Services;

public static class PlayServicesTaskExtensions
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    // Waits for a Play services task whose result is a string (e.g. the FCM token); null on failure or timeout.
    public static async Task<string?> AwaitStringResultAsync(this global::Android.Gms.Tasks.Task task)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!task.IsComplete)
        {
            if (DateTime.UtcNow >= deadline)
            {
                DebugLogger.Log("Play services task did not complete in time.");
                return null;
            }

            await Task.Delay(50);
        }

        if (!task.IsSuccessful)
        {
            DebugLogger.Log("Play services task failed: " + task.Exception);
            return null;
        }

        return task.Result?.ToString();
    }
}
