// The start: plays the Android host for the app. It starts the backend stand-in on a loopback port, boots the
// stand-in device, installs and starts the app, then takes typed commands, one a line, and prints what the device shows.
using Android.OS;
using AndroidStandIn;
using EMM.AndroidDPC;
using EMM.Stubs.Backend;

// The first argument picks the backend's data file and the second picks the device folder; without
// them, both fall back to defaults beside the program or under the temp path.
var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var deviceFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "emm-device-shell");
// Deleting the folder first means each run boots a device that keeps no data from a previous run.
if (Directory.Exists(deviceFolder))
    Directory.Delete(deviceFolder, true);

// The address actually used is read back from BaseUrl, which is printed here and handed to the app
// in the provisioning extras.
var backend = await BackendServer.StartAsync(dataFile, 0);
Console.WriteLine($"backend stand-in on {backend.BaseUrl}; device data in {deviceFolder}");

Device.Boot(deviceFolder);
Device.Install(typeof(MainApplication).Assembly, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
Device.StartApp();
Device.LaunchMainActivity();
// Remembers how many dialogs, toasts and sent intents have been printed, so each Show lists only
// the new ones.
var shown = new Shown();
Show();

string? enrollmentId = null;
// Reads until input ends; a null line leaves the loop, and the backend is then stopped after it.
while (Console.ReadLine() is { } line)
{
    // The line is split into at most three parts, so the last argument keeps its spaces: "sms 555
    // see you soon" gives sender "555" and text "see you soon".
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
        continue;

    string Arg(int index) => parts.Length > index ? parts[index] : "";
    try
    {
        switch (parts[0])
        {
            case "provision":
                var extras = new PersistableBundle();
                extras.PutString("enrollmentToken", Arg(1));
                extras.PutString("deviceEnrollmentId", Arg(2));
                extras.PutString("apiBaseUrl", backend.BaseUrl);
                enrollmentId = Arg(2);
                Device.ProvisioningComplete(extras);
                break;
            case "launch": Device.LaunchMainActivity(); break;
            case "screen": break;
            // The button text is everything on the trimmed line after "tap", so it may contain
            // spaces; "type" below does the same after its own word.
            case "tap": Report(Device.Tap(line.Trim()[4..].Trim()), "no such button"); break;
            case "type": Report(Device.Type(line.Trim()[5..].Trim()), "no text field"); break;
            case "back": Device.Back(); break;
            case "sms": Device.ReceiveSms(Arg(1), Arg(2)); break;
            case "boot": Device.BootCompleted(); break;
            case "sim":
                Device.Sims.Clear();
                // Replaces every SIM with one built from the arguments; its ICC ID is "89"
                // followed by the number, so "sim 5551234 Acme" gives "895551234".
                Device.Sims.Add(new SimCard(Arg(1), Arg(2), IccId: "89" + Arg(1)));
                Device.NetworkOperatorName = Arg(2);
                Device.SimChanged();
                break;
            case "push":
                // Before provisioning there is no enrolment id, so only the push is sent and
                // nothing is queued at the backend.
                if (enrollmentId is not null)
                    backend.QueueCommand(enrollmentId, Arg(1));
                Device.PushMessage(new Dictionary<string, string> { ["commandType"] = Arg(1) });
                break;
            case "token": Device.NewPushToken(Arg(1)); break;
            case "alarms":
                foreach (var alarm in Device.Alarms)
                    Console.WriteLine($"  alarm at {DateTimeOffset.FromUnixTimeMilliseconds(alarm.TriggerAtMillis):u} -> {alarm.Operation}");
                break;
            case "fire": Console.WriteLine($"  fired {Device.FireDueAlarms(all: true)} alarm(s)"); break;
            case "notifications":
                foreach (var n in Device.Notifications)
                    Console.WriteLine($"  #{n.Id} {n.Title}: {n.BigText ?? n.Text}" + (n.Actions.Count > 0 ? $" [{string.Join("] [", n.Actions)}]" : ""));
                break;
            // A non-numeric id makes int.Parse throw, and the catch below prints that as an error.
            case "tap-notification": Report(Device.TapNotification(int.Parse(Arg(1))), "no such notification"); break;
            case "policy": Console.WriteLine(SystemState.Describe()); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1)))); break;
            case "quit":
                // Returning here skips the StopAsync after the loop, so the backend is stopped
                // only once.
                await backend.StopAsync();
                return;
            // The continue skips Show, so an unknown command prints only this list.
            default: Console.WriteLine("  commands: provision <token> <enrolmentId>, launch, screen, tap <button text>, type <text>, back, sms <from> <text>, boot, sim <number> <carrier>, push <commandType>, token <value>, alarms, fire, notifications, tap-notification <id>, policy, wait <seconds>, quit"); continue;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  error: {ex.Message}");
    }

    Show();
}

await backend.StopAsync();

void Report(bool done, string failure)
{
    if (!done)
        Console.WriteLine("  " + failure);
}

void Show()
{
    Device.WaitIdle(TimeSpan.FromSeconds(20));
    // With no foreground activity, the heading reads "home screen"; texts that span several lines
    // are indented on every line.
    Console.WriteLine($"== {Device.ForegroundActivity?.GetType().Name ?? "home screen"} ==");
    foreach (var text in Device.ScreenText())
        Console.WriteLine("  " + text.Replace("\n", "\n  "));

    // Each kind number picks its own counter in Shown: 0 for dialogs, 1 for toasts and 2 for sent
    // intents.
    foreach (var dialog in shown.Next(Device.Dialogs, d => d.ToString(), 0))
        Console.WriteLine($"  dialog: {dialog}");
    foreach (var toast in shown.Next(Device.Toasts, t => t, 1))
        Console.WriteLine($"  toast: {toast}");
    foreach (var intent in shown.Next(Device.SentIntents, i => i.ToString()!, 2))
        Console.WriteLine($"  sent to another app: {intent}");
}

sealed class Shown
{
    private readonly int[] _counts = new int[3];

    public IEnumerable<string> Next<T>(IReadOnlyList<T> items, Func<T, string> text, int kind)
    {
        // With 5 toasts and a count of 3, this returns the last two and stores 5; ToList copies
        // them before the count changes.
        var fresh = items.Skip(_counts[kind]).Select(text).ToList();
        _counts[kind] = items.Count;
        return fresh;
    }
}
