/*
 * Shows a full-screen payment-due page that can appear over the lock screen and blocks the back
 * key. OnCreate builds the view tree in code, keeping the value labels in fields. Each OnResume
 * registers the clear-lock receiver and reloads the lock state from DevicePolicyService. It closes
 * the task if the device is not locked; otherwise it enables lock mode and fills the labels. The
 * two buttons dial the retailer or report a payment to the backend. The page closes when a clear
 * broadcast arrives or when a later resume finds the device unlocked.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using EMM.AndroidDPC.Models;
using Microsoft.Maui.ApplicationModel;

namespace EMM.AndroidDPC;

[Activity(
    Theme = "@android:style/Theme.DeviceDefault.NoActionBar",
    Exported = false,
    LaunchMode = LaunchMode.SingleTask,
    ExcludeFromRecents = true,
    ShowWhenLocked = true,
    TurnScreenOn = true)]
public partial class EmiLockActivity : Activity
{
    /// <summary>
    /// Broadcasts with this action close the lock page. The receiver is registered not-exported on
    /// API 33+ and behind the app's own signature permission below that, so only this app's own
    /// broadcasts reach it.
    /// </summary>
    internal const string ClearEmiLockAction = "com.velreria.dpc.CLEAR_EMI_LOCK";
    /// <summary>
    /// Passed to RegisterReceiver below API 33, so only senders that hold this permission can
    /// deliver the clear broadcast.
    /// </summary>
    private const string ClearEmiLockPermission = "com.velreria.dpc.permission.CLEAR_EMI_LOCK";
    private const string Tag = "EMI_LOCK_ACTIVITY";
    /// <summary>
    /// Created once in the constructor and reused for every register and unregister pair, so
    /// OnPause removes the same instance that OnResume added.
    /// </summary>
    private readonly BroadcastReceiver _clearLockReceiver;
    /// <summary>
    /// Created in OnCreate and recreated on demand by the async handlers if still null.
    /// </summary>
    private EMM.AndroidDPC.Platforms.Android.Services.DevicePolicyService? _devicePolicyService;
    /// <summary>
    /// Holds the last state read by LoadLockInfoAsync. The call button reads its phone number from
    /// here, so the button does nothing until a load has succeeded.
    /// </summary>
    private EmiLockInfo? _lockInfo;
    /// <summary>
    /// The label fields are set while BuildContent runs and are filled later by LoadLockInfoAsync,
    /// which null-checks each one before writing.
    /// </summary>
    private TextView? _amountLabel;
    private TextView? _dueDateLabel;
    private TextView? _agreementLabel;
    private TextView? _customerLabel;
    private TextView? _retailerLabel;
    private TextView? _retailerPhoneLabel;
    private TextView? _supportLabel;
    private TextView? _statusPillLabel;
    private Button? _retailerCallButton;

    public EmiLockActivity()
    {
        _clearLockReceiver = new ClearLockReceiver(this);
    }

    /// <summary>
    /// The window flags and content view are set up before the first OnResume, so the labels exist
    /// by the time lock info is loaded.
    /// </summary>
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        ConfigureWindow();
        SetContentView(BuildContent());
        _devicePolicyService = new EMM.AndroidDPC.Platforms.Android.Services.DevicePolicyService();
    }

    /// <summary>
    /// Runs on every return to the foreground. The receiver is registered before loading, so a
    /// clear broadcast sent during the load can still close the page.
    /// </summary>
    protected override async void OnResume()
    {
        base.OnResume();
        RegisterClearReceiver();
        await LoadLockInfoAsync();
    }

    /// <summary>
    /// Unregistering can throw if the receiver is not registered. That exception is swallowed so
    /// pausing never fails.
    /// </summary>
    protected override void OnPause()
    {
        base.OnPause();
        try
        {
            UnregisterReceiver(_clearLockReceiver);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Left empty so the back key cannot dismiss the page.
    /// </summary>
    public override void OnBackPressed()
    {
    }

    /// <summary>
    /// Adds the legacy window flags on every version and also calls the activity methods on API 27
    /// and later. This keeps the page over the keyguard and the screen on across versions.
    /// </summary>
    private void ConfigureWindow()
    {
        Window?.AddFlags(
            WindowManagerFlags.Fullscreen |
            WindowManagerFlags.KeepScreenOn |
            WindowManagerFlags.ShowWhenLocked |
            WindowManagerFlags.TurnScreenOn);

        if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
        {
            SetShowWhenLocked(true);
            SetTurnScreenOn(true);
        }
    }

    private void RegisterClearReceiver()
    {
        var filter = new IntentFilter(ClearEmiLockAction);
        // On API 33 and later, NotExported limits delivery to broadcasts from this app. Older
        // versions fall through to the permission-guarded overload.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
        {
            RegisterReceiver(_clearLockReceiver, filter, ReceiverFlags.NotExported);
            return;
        }

        RegisterReceiver(_clearLockReceiver, filter, ClearEmiLockPermission, null);
    }

    /// <summary>
    /// Lock mode is enabled only after the current lock state is read. If the state is not locked,
    /// including a null result, the page closes its task instead of showing empty details.
    /// </summary>
    private async Task LoadLockInfoAsync()
    {
        try
        {
            _devicePolicyService ??= new EMM.AndroidDPC.Platforms.Android.Services.DevicePolicyService();
            // A null result also fails the IsLocked check below, which closes the task.
            _lockInfo = await _devicePolicyService.GetCurrentEmiLockInfoAsync();
            if (_lockInfo?.IsLocked != true)
            {
                FinishAndRemoveTask();
                return;
            }

            // Lock mode is only enabled once the locked state is confirmed, and before any label
            // is filled.
            await _devicePolicyService.EnableEmiLockModeAsync();

            if (_amountLabel is not null)
            {
                // N0 uses the current culture and drops decimals. For example, 12500.4 shows as "₹
                // 12,500" under a culture that groups with commas.
                _amountLabel.Text = $"₹ {_lockInfo.EmiAmount:N0}";
            }

            if (_dueDateLabel is not null)
            {
                _dueDateLabel.Text = string.IsNullOrWhiteSpace(_lockInfo.DueDateText) ? "Due now" : _lockInfo.DueDateText;
            }

            if (_agreementLabel is not null)
            {
                _agreementLabel.Text = $"Agreement: {_lockInfo.AgreementNo}";
            }

            if (_customerLabel is not null)
            {
                _customerLabel.Text = $"Customer: {_lockInfo.CustomerName}";
            }

            if (_retailerLabel is not null)
            {
                _retailerLabel.Text = $"Retailer: {_lockInfo.RetailerName}";
            }

            if (_retailerPhoneLabel is not null)
            {
                _retailerPhoneLabel.Text = $"Retailer Phone: {_lockInfo.RetailerPhone}";
            }

            if (_supportLabel is not null)
            {
                // If there is no support message, a fixed Hindi notice is shown. Otherwise the
                // message is shown, then a blank line, then a second fixed Hindi notice.
                _supportLabel.Text =
                    string.IsNullOrWhiteSpace(_lockInfo.SupportMessage)
                        ? "भुगतान के बाद डिवाइस अनलॉक करवाने के लिए डीलर से संपर्क करें।"
                        : $"{_lockInfo.SupportMessage}\n\nईएमआई भुगतान लंबित होने के कारण डिवाइस लॉक है। भुगतान के बाद डीलर से संपर्क करें।";
            }

            if (_retailerCallButton is not null)
            {
                // Shows the number on the button when one is known, matching the condition
                // OnCallRetailerClicked uses before dialling.
                _retailerCallButton.Text = string.IsNullOrWhiteSpace(_lockInfo.RetailerPhone)
                    ? "Call Dealer"
                    : $"Call Dealer: {_lockInfo.RetailerPhone}";
            }
        }
        catch (Exception ex)
        {
            // Any failure, including from lock mode, is only logged. The page then stays open with
            // whatever labels were already set.
            global::Android.Util.Log.Error(Tag, $"LoadLockInfoAsync failed: {ex}");
        }
    }

    /// <summary>
    /// Builds root frame, then scroll view, then vertical column. The column holds, in order: the
    /// gradient header, a row of two metric cards, the details card, the support card and two
    /// action buttons.
    /// </summary>
    private View BuildContent()
    {
        var root = new FrameLayout(this)
        {
            LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)
        };

        root.SetBackgroundColor(Color.ParseColor("#0F172A"));

        var scroll = new ScrollView(this);
        var content = new LinearLayout(this)
        {
            Orientation = Orientation.Vertical
        };
        content.SetPadding(32, 30, 32, 40);

        var hero = BuildGradientCard(new[] { "#0F172A", "#1D4ED8" }, 30);
        var heroContent = BuildVerticalLayout(14);
        // The pill's label is captured into _statusPillLabel, but LoadLockInfoAsync never updates
        // it, so it keeps this fixed text.
        heroContent.AddView(BuildPill("VelreRia Active", "#FDE047", "#111827", out _statusPillLabel));
        heroContent.AddView(BuildLabel("Device Temporarily Restricted", 30, true, "#FFFFFF"));
        heroContent.AddView(BuildLabel(
            "Your EMI payment is overdue. Please contact your dealer to restore full access.",
            15,
            false,
            "#DBEAFE"));
        heroContent.AddView(BuildLabel(
            "ईएमआई भुगतान लंबित है। डिवाइस अनलॉक करने के लिए डीलर से संपर्क करें।",
            14,
            true,
            "#FDE68A"));
        hero.AddView(heroContent);
        content.AddView(hero);

        var overviewRow = new LinearLayout(this)
        {
            Orientation = Orientation.Horizontal,
            LayoutParameters = NewLayoutParams(18)
        };
        // Both cards use weighted widths, so they split the row equally. The second one gets a 16
        // left margin as a gap.
        overviewRow.AddView(BuildMetricCard("EMI Amount", out _amountLabel, 0, "#111827", "#FFFFFF", "#93C5FD"));
        overviewRow.AddView(BuildMetricCard("Due Date", out _dueDateLabel, 16, "#14532D", "#FFFFFF", "#BBF7D0"));
        content.AddView(overviewRow);

        var detailCard = BuildCard("#FFFFFF", 24);
        detailCard.LayoutParameters = NewLayoutParams(18);

        var detailLayout = BuildVerticalLayout(12);
        detailLayout.AddView(BuildLabel("Agreement Details", 18, true, "#111827"));
        // Detail lines start empty and are filled only after a successful locked-state load.
        detailLayout.AddView(_agreementLabel = BuildDetailLine("", "#374151"));
        detailLayout.AddView(_customerLabel = BuildDetailLine("", "#374151"));
        detailLayout.AddView(_retailerLabel = BuildDetailLine("", "#374151"));
        detailLayout.AddView(_retailerPhoneLabel = BuildDetailLine("", "#374151"));
        detailCard.AddView(detailLayout);
        content.AddView(detailCard);

        var supportCard = BuildGradientCard(new[] { "#1E293B", "#111827" }, 26);
        supportCard.LayoutParameters = NewLayoutParams(18);
        var supportLayout = BuildVerticalLayout(12);
        supportLayout.AddView(BuildLabel("Support Message / सहायता संदेश", 16, true, "#FFFFFF"));
        _supportLabel = BuildLabel("", 14, false, "#E5E7EB");
        supportLayout.AddView(_supportLabel);
        supportCard.AddView(supportLayout);
        content.AddView(supportCard);

        _retailerCallButton = BuildActionButton(
            "Call Dealer",
            "#F59E0B",
            "#111827",
            OnCallRetailerClicked,
            20);
        content.AddView(_retailerCallButton);

        content.AddView(BuildActionButton(
            "I Have Paid - Refresh Status",
            "#2563EB",
            "#FFFFFF",
            OnRefreshStatusClicked,
            14));

        scroll.AddView(content);
        root.AddView(scroll);

        return root;
    }

    /// <summary>
    /// Returns the card and exposes its empty value label through valueLabel. The caller keeps that
    /// label so it can set the value later.
    /// </summary>
    private LinearLayout BuildMetricCard(
        string title,
        out TextView valueLabel,
        int leftMargin = 0,
        string backgroundHex = "#111827",
        string valueHex = "#FFFFFF",
        string titleHex = "#9CA3AF")
    {
        var card = BuildCard(backgroundHex, 22);
        card.LayoutParameters = NewWeightLayoutParams(leftMargin);

        var content = BuildVerticalLayout(6);
        content.AddView(BuildLabel(title, 12, false, titleHex));
        valueLabel = BuildLabel("", 22, true, valueHex);
        content.AddView(valueLabel);
        card.AddView(content);
        return card;
    }

    /// <summary>
    /// Gradient cards and plain cards differ only in background and slightly larger padding. Both
    /// are vertical layouts with no spacing of their own.
    /// </summary>
    private LinearLayout BuildGradientCard(string[] hexColors, int radiusDp)
    {
        var layout = BuildVerticalLayout(0);
        layout.SetPadding(28, 26, 28, 26);
        layout.Background = CreateGradientBackground(hexColors, radiusDp);
        return layout;
    }

    private LinearLayout BuildCard(string hexColor, int radiusDp)
    {
        var layout = BuildVerticalLayout(0);
        layout.SetPadding(26, 24, 26, 24);
        layout.Background = CreateRoundedBackground(hexColor, radiusDp);
        return layout;
    }

    private static GradientDrawable CreateRoundedBackground(string hexColor, int radiusDp)
    {
        var drawable = new GradientDrawable();
        drawable.SetColor(Color.ParseColor(hexColor));
        // Converts the radius from dp to pixels with the system display metrics. For example, 18
        // dp at density 2.0 becomes 36 px.
        drawable.SetCornerRadius(TypedValue.ApplyDimension(ComplexUnitType.Dip, radiusDp, global::Android.Content.Res.Resources.System?.DisplayMetrics));
        return drawable;
    }

    private static GradientDrawable CreateGradientBackground(string[] hexColors, int radiusDp)
    {
        // The colours blend from top-left to bottom-right in array order. Each hex string is
        // parsed to an ARGB int for the GradientDrawable constructor.
        var drawable = new GradientDrawable(
            GradientDrawable.Orientation.TlBr,
            hexColors.Select(hex => Color.ParseColor(hex).ToArgb()).ToArray());
        drawable.SetCornerRadius(TypedValue.ApplyDimension(ComplexUnitType.Dip, radiusDp, global::Android.Content.Res.Resources.System?.DisplayMetrics));
        return drawable;
    }

    /// <summary>
    /// Children added after the first get spacingDp added to their top margin by
    /// SpacedLinearLayout.
    /// </summary>
    private static LinearLayout BuildVerticalLayout(int spacingDp)
    {
        return new SpacedLinearLayout(spacingDp)
        {
            Orientation = Orientation.Vertical
        };
    }

    private static TextView BuildLabel(string text, int sizeSp, bool bold, string hexColor)
    {
        return new TextView(global::Android.App.Application.Context)
        {
            Text = text,
            TextSize = sizeSp,
            Typeface = bold ? Typeface.DefaultBold : Typeface.Default
        }.Apply(textView =>
        {
            textView.SetTextColor(Color.ParseColor(hexColor));
            // A 1.1 multiplier adds ten percent extra line height for multi-line text.
            textView.SetLineSpacing(0f, 1.1f);
        });
    }

    private TextView BuildPill(string text, string backgroundHex, string textHex, out TextView label)
    {
        label = BuildLabel(text, 12, true, textHex);
        label.SetPadding(18, 10, 18, 10);
        // A 999 dp radius is larger than half the label's height, so the ends become fully round.
        label.Background = CreateRoundedBackground(backgroundHex, 999);
        return label;
    }

    private static TextView BuildDetailLine(string text, string hexColor)
    {
        return BuildLabel(text, 14, false, hexColor).Apply(textView =>
        {
            // Text cut off by the view's line limit ends with an ellipsis.
            textView.Ellipsize = TextUtils.TruncateAt.End;
        });
    }

    private Button BuildActionButton(string text, string backgroundHex, string textHex, EventHandler onClick, int topMargin)
    {
        var button = new Button(this)
        {
            Text = text,
            LayoutParameters = NewLayoutParams(topMargin)
        };
        button.SetPadding(0, 18, 0, 18);
        button.SetTextColor(Color.ParseColor(textHex));
        button.Background = CreateRoundedBackground(backgroundHex, 18);
        // The handler is attached once at creation. The buttons are never rebuilt, so it is not
        // attached twice.
        button.Click += onClick;
        return button;
    }

    private static LinearLayout.LayoutParams NewLayoutParams(int topMargin = 0)
    {
        return new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.MatchParent,
            ViewGroup.LayoutParams.WrapContent)
        {
            TopMargin = topMargin
        };
    }

    private static LinearLayout.LayoutParams NewWeightLayoutParams(int leftMargin = 0)
    {
        // Zero width with weight 1 makes siblings share the leftover width equally.
        return new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f)
        {
            LeftMargin = leftMargin
        };
    }

    /// <summary>
    /// The dialler opens only when a retailer phone is present. If the launcher fails, for example
    /// with no dialler or when launching is blocked in lock mode, the tap does nothing.
    /// </summary>
    private async void OnCallRetailerClicked(object? sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_lockInfo?.RetailerPhone))
        {
            try
            {
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync($"tel:{_lockInfo.RetailerPhone}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creates fresh provisioning and backend services on each tap. It reads the enrollment and
    /// provisioning payload, then reports the payment and toasts the result. The lock page itself
    /// stays open; closing is left to the clear broadcast or a later resume.
    /// </summary>
    private async void OnRefreshStatusClicked(object? sender, EventArgs e)
    {
        try
        {
            _devicePolicyService ??= new EMM.AndroidDPC.Platforms.Android.Services.DevicePolicyService();
            var provisioningService = new EMM.AndroidDPC.Platforms.Android.Services.ProvisioningService(_devicePolicyService);
            var backendApiService = new EMM.AndroidDPC.Platforms.Android.Services.BackendApiService(_devicePolicyService, provisioningService);

            var enrollment = await _devicePolicyService.GetEnrollmentInfoAsync();
            var payload = await provisioningService.GetProvisioningPayloadAsync();
            // The payload is read before this check. A missing enrollment id stops the report and
            // shows a toast.
            if (enrollment is null || string.IsNullOrWhiteSpace(enrollment.DeviceEnrollmentId))
            {
                global::Android.Widget.Toast.MakeText(this, "Device enrollment is not available.", ToastLength.Long)?.Show();
                return;
            }

            // A null payload sends an empty token rather than skipping the report. The backend
            // decides whether that is accepted.
            var success = await backendApiService.ReportPaymentAsync(new EMM.Shared.Models.Device.PaymentReportedRequest
            {
                DeviceEnrollmentId = enrollment.DeviceEnrollmentId,
                EnrollmentToken = payload?.EnrollmentToken ?? string.Empty,
                Source = "dpc-emi-lock",
                ReportedAtUtc = DateTime.UtcNow
            });

            global::Android.Widget.Toast.MakeText(
                this,
                success ? "Dealer has been notified." : "Unable to notify dealer right now.",
                ToastLength.Long)?.Show();
        }
        catch
        {
            global::Android.Widget.Toast.MakeText(this, "Unable to notify dealer right now.", ToastLength.Long)?.Show();
        }
    }

    /// <summary>
    /// Holds the activity so that any broadcast matching the registered filter finishes it and
    /// removes its task, whatever the intent contains.
    /// </summary>
    private sealed class ClearLockReceiver : BroadcastReceiver
    {
        private readonly EmiLockActivity _owner;

        public ClearLockReceiver(EmiLockActivity owner)
        {
            _owner = owner;
        }

        public override void OnReceive(Context? context, Intent? intent)
        {
            _owner.FinishAndRemoveTask();
        }
    }

    private sealed partial class SpacedLinearLayout : LinearLayout
    {
        /// <summary>
        /// The gap in pixels added above each child after the first.
        /// </summary>
        private readonly int _spacingPx;

        public override void AddView(View? child)
        {
            // Only children that already have margin layout params get the gap. Children added
            // with null LayoutParameters are left unchanged.
            if (child is not null && ChildCount > 0 && child.LayoutParameters is MarginLayoutParams marginLayoutParams)
            {
                marginLayoutParams.TopMargin += _spacingPx;
            }

            base.AddView(child);
        }
    }
}

internal static class EmiLockActivityExtensions
{
    /// <summary>
    /// Runs configure on the instance and returns that same instance, so setup can be chained after
    /// an object initializer.
    /// </summary>
    public static T Apply<T>(this T view, Action<T> configure)
    {
        configure(view);
        return view;
    }
}
