// Stand-in for AndroidX.Core.App's NotificationCompat (builder, big-text style) and NotificationManagerCompat.
using Android.App;
using Android.Content;
using AndroidStandIn;

namespace AndroidX.Core.App;

public class NotificationCompat : Java.Lang.Object
{
    public const int PriorityHigh = 1;

    public abstract class Style : Java.Lang.Object
    {
        internal string? Text;
    }

    public class BigTextStyle : Style
    {
        public BigTextStyle() { }
        public BigTextStyle? BigText(string? cs) { Text = cs; return this; }
    }

    public class Builder : Java.Lang.Object
    {
        private readonly Notification _n = new();
        public Builder(Context? context, string? channelId) => _n.ChannelId = channelId;
        private Builder Set(Action<Notification> change) { change(_n); return this; }
        public virtual Builder? SetSmallIcon(int icon) => Set(n => n.SmallIcon = icon);
        public Builder? SetContentTitle(string? title) => Set(n => n.Title = title);
        public Builder? SetContentText(string? text) => Set(n => n.Text = text);
        /// <summary>
        /// Keeps only the style's big text, while the AndroidX builder keeps the whole style
        /// object.
        /// </summary>
        public virtual Builder? SetStyle(Style? style) => Set(n => n.BigText = style?.Text);
        public virtual Builder? SetPriority(int pri) => Set(n => n.Priority = pri);
        public virtual Builder? SetAutoCancel(bool autoCancel) => Set(n => n.AutoCancel = autoCancel);
        public virtual Builder? SetOngoing(bool ongoing) => Set(n => n.Ongoing = ongoing);
        public virtual Builder? SetOnlyAlertOnce(bool onlyAlertOnce) => Set(n => n.OnlyAlertOnce = onlyAlertOnce);
        public virtual Builder? SetSilent(bool silent) => Set(n => n.Silent = silent);
        public virtual Builder? SetContentIntent(PendingIntent? intent) => Set(n => n.ContentIntent = intent);
        /// <summary>
        /// Drops the icon argument, which the AndroidX builder keeps on the action.
        /// </summary>
        public Builder? AddAction(int icon, string? title, PendingIntent? intent) => Set(n => n.Actions.Add((title, intent)));
        public virtual Notification? Build() => _n.Copy();
    }
}

public class NotificationManagerCompat : Java.Lang.Object
{
    private NotificationManagerCompat() { }
    public static NotificationManagerCompat? From(Context? context) => new();
    public void Notify(int id, Notification? notification) => Device.Notify(id, notification);
    public void Cancel(int id) => Device.CancelNotification(id);
}
