/*
 * Shows a form where the user types a numeric unlock code. If the code matches the one stored with
 * the device's enrollment, it clears the EMI restrictions, reports an unlocked state to the
 * backend and closes its own task. The button handler reads the enrollment through
 * DevicePolicyService, compares digits only, and then runs the clear and report steps in that
 * order. Open starts the screen from any Context, and the whole layout is built in code with
 * dp-to-pixel helpers.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.Shared.Models.Device;
using System.Linq;

namespace EMM.AndroidDPC.Platforms.Android;

[Activity(
    Name = "com.velreria.dpc.OfflineUnlockActivity",
    Label = "VelreRia Unlock",
    LaunchMode = LaunchMode.SingleTask,
    Exported = false,
    ExcludeFromRecents = true)]
public class OfflineUnlockActivity : Activity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // The display stays on for as long as this screen is visible.
        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
        SetContentView(BuildContent());
    }

    public static void Open(Context context)
    {
        var intent = new Intent(context, typeof(OfflineUnlockActivity));
        // NewTask lets a non-Activity context start this screen. ClearTop and SingleTop bring an
        // existing instance forward instead of stacking a second one.
        intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop);
        context.StartActivity(intent);
    }

    private View BuildContent()
    {
        var root = new LinearLayout(this) { Orientation = global::Android.Widget.Orientation.Vertical };
        root.SetPadding(Dp(24), Dp(36), Dp(24), Dp(24));
        root.SetBackgroundColor(Color.Rgb(246, 248, 252));

        var title = Text("Offline Unlock", 26, Color.Rgb(7, 20, 44), true);
        var message = Text("Enter the unlock code shared by your dealer to clear the offline EMI restriction.", 15, Color.Rgb(71, 85, 105), false);
        var code = new EditText(this) { Hint = "Unlock code", TextSize = 20 };
        code.InputType = InputTypes.ClassNumber;
        var status = Text("", 14, Color.Rgb(185, 28, 28), true);
        var button = new Button(this) { Text = "Unlock Device", TextSize = 16 };
        button.SetTextColor(Color.White);
        button.SetBackgroundColor(Color.Rgb(37, 99, 235));
        button.Click += async (_, _) =>
        {
            var service = new DevicePolicyService();
            var enrollment = await service.GetEnrollmentInfoAsync();
            var expected = enrollment?.OfflineUnlockCode ?? "";
            // An empty stored code rejects every entry, so blank input can never unlock. Both
            // sides lose non-digits first, so "12-34 56" matches a stored "123456".
            if (string.IsNullOrWhiteSpace(expected) || !string.Equals(DigitsOnly(code.Text), DigitsOnly(expected), StringComparison.OrdinalIgnoreCase))
            {
                status.Text = "Invalid unlock code. Contact your dealer.";
                return;
            }

            // Restrictions are cleared before reporting, so a failed report never leaves the
            // device locked.
            await service.ClearEmiRestrictionsAsync();
            await ReportProtectionStateAsync(service);
            Toast.MakeText(this, "Device unlocked.", ToastLength.Short)?.Show();
            // Removes the task as well as the activity, so nothing of this screen stays in the
            // task list.
            FinishAndRemoveTask();
        };

        root.AddView(title, Layout());
        root.AddView(message, Layout(0, Dp(8), 0, Dp(18)));
        root.AddView(code, Layout());
        root.AddView(button, Layout(0, Dp(18), 0, 0));
        root.AddView(status, Layout(0, Dp(12), 0, 0));
        return root;
    }

    /// <summary>
    /// Null or whitespace input gives an empty string. Otherwise every character that char.IsDigit
    /// accepts is kept, in order.
    /// </summary>
    private static string DigitsOnly(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(char.IsDigit).ToArray());

    private TextView Text(string value, int size, Color color, bool bold)
    {
        var view = new TextView(this) { Text = value, TextSize = size };
        view.SetTextColor(color);
        if (bold) view.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
        return view;
    }

    private static LinearLayout.LayoutParams Layout(int l = 0, int t = 0, int r = 0, int b = 0)
    {
        var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        layoutParams.SetMargins(l, t, r, b);
        return layoutParams;
    }

    /// <summary>
    /// Adding 0.5 before the cast rounds to the nearest pixel. For example, 18 dp at density 2.75
    /// gives 49.5 + 0.5 = 50.
    /// </summary>
    private int Dp(int value) => (int)(value * Resources!.DisplayMetrics!.Density + 0.5f);

    private static async Task ReportProtectionStateAsync(DevicePolicyService service)
    {
        // Any failure is swallowed, so the unlock still completes without a network connection.
        // With no enrollment, nothing is reported.
        try
        {
            var enrollment = await service.GetEnrollmentInfoAsync();
            if (enrollment == null) return;
            var api = new BackendApiService(service, new ProvisioningService(service));
            await api.ReportProtectionStateAsync(new ProtectionStateReportRequest
            {
                DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
                EnrollmentToken = "",
                IsLocked = false,
                Source = "offline-sms",
                Reason = "Offline unlock code accepted",
                ReportedAtUtc = DateTime.UtcNow
            });
        }
        catch
        {
        }
    }
}
