/*
 * Shows an EMI reminder notification from a broadcast that carries a title, a message and an
 * optional retailer phone. It makes sure the high-importance channel exists, then builds the
 * notification with the phone appended to the expanded text. Tapping the notification sends a
 * broadcast to EmiReminderTapReceiver, which cancels the notification by its fixed id 2001. When a
 * phone is present, a "Call Retailer" action opens the dialer with that number. Because Notify
 * always uses id 2001, a new reminder replaces any previous one rather than adding another. The
 * tap receiver depends on that same id.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Core.App;

namespace EMM.AndroidDPC.Platforms.Android.Receivers;

[BroadcastReceiver(
    Name = "com.velreria.dpc.EmiReminderReceiver",
    Enabled = true,
    Exported = false)]
public class EmiReminderReceiver : BroadcastReceiver
{
    public const string ChannelId = "emi_reminder_channel";
    public const string ChannelName = "EMI Reminders";

    public override void OnReceive(Context? context, Intent? intent)
    {
        // Missing extras fall back to default wording, and a missing phone becomes empty, which
        // later turns off the contact line and the call action.
        var title = intent!.GetStringExtra("title") ?? "EMI Reminder";
        var message = intent!.GetStringExtra("message") ?? "Your EMI is due.";
        var retailerPhone = intent!.GetStringExtra("retailerPhone") ?? "";

        // From Android O onward a notification posted to a channel that does not exist is not
        // shown, so the channel is created before Notify.
        CreateChannelIfNeeded(context!);

        var builder = new NotificationCompat.Builder(context!, ChannelId)
            .SetSmallIcon(global::Android.Resource.Drawable.IcDialogInfo)
            .SetContentTitle(title)
            .SetContentText(message)
            .SetStyle(new NotificationCompat.BigTextStyle().BigText(
                string.IsNullOrWhiteSpace(retailerPhone)
                    ? message
                    : $"{message}\nContact: {retailerPhone}"))
            .SetPriority(NotificationCompat.PriorityHigh)
            .SetAutoCancel(true);

        var dismissIntent = BuildDismissIntent(context!);
        if (dismissIntent is not null)
        {
            builder.SetContentIntent(dismissIntent);
        }

        var callAction = BuildCallIntent(context!, retailerPhone);
        if (callAction is not null)
        {
            builder.AddAction(global::Android.Resource.Drawable.StatSysPhoneCall, "Call Retailer", callAction);
        }

        // Fixed id 2001: each reminder replaces the previous one, and EmiReminderTapReceiver
        // cancels by this same id.
        NotificationManagerCompat.From(context!).Notify(2001, builder.Build());
    }

    /// <summary>
    /// Returns null for a blank phone so no call button is added; otherwise builds a dial intent,
    /// which opens the dialer with the number filled in rather than placing the call.
    /// </summary>
    private static PendingIntent? BuildCallIntent(Context context, string retailerPhone)
    {
        if (string.IsNullOrWhiteSpace(retailerPhone))
            return null;

        var callIntent = new Intent(Intent.ActionDial, global::Android.Net.Uri.Parse($"tel:{retailerPhone}"));
        callIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop);

        return PendingIntent.GetActivity(
            context,
            2001,
            callIntent,
            PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
    }

    /// <summary>
    /// Request code 2002 keeps this broadcast PendingIntent separate from the call PendingIntent
    /// that uses 2001.
    /// </summary>
    private static PendingIntent? BuildDismissIntent(Context context)
    {
        var intent = new Intent(context, typeof(EmiReminderTapReceiver));
        return PendingIntent.GetBroadcast(
            context,
            2002,
            intent,
            PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
    }

    /// <summary>
    /// Safe to call repeatedly: it does nothing below Android O, when the manager is unavailable,
    /// or when the channel already exists.
    /// </summary>
    public static void CreateChannelIfNeeded(Context context)
    {
        if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            return;

        var manager = (NotificationManager?)context.GetSystemService(Context.NotificationService);
        if (manager is null)
            return;

        // An existing channel is left untouched, so the name, importance and description only take
        // effect when the channel is first created.
        var existing = manager.GetNotificationChannel(ChannelId);
        if (existing is not null)
            return;

        var channel = new NotificationChannel(
            ChannelId,
            ChannelName,
            NotificationImportance.High)
        {
            Description = "EMI due reminders and payment alerts"
        };

        manager.CreateNotificationChannel(channel);
    }
}

/// <summary>
/// Receives the tap broadcast from the reminder and removes the notification.
/// </summary>
[BroadcastReceiver(Name = "com.velreria.dpc.EmiReminderTapReceiver", Enabled = true, Exported = false)]
public class EmiReminderTapReceiver : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (context is null)
        {
            return;
        }

        // Must match the id passed to Notify in EmiReminderReceiver.
        NotificationManagerCompat.From(context).Cancel(2001);
    }
}
