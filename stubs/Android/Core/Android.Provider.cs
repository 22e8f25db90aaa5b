// Stand-in for Mono.Android's Android.Provider.Telephony.Sms.Intents (the SMS-received broadcast and its messages).
using Android.Content;

namespace Android.Provider;

public sealed class Telephony : Java.Lang.Object
{
    public sealed class Sms : Java.Lang.Object
    {
        public sealed class Intents : Java.Lang.Object
        {
            public const string SmsReceivedAction = "android.provider.Telephony.SMS_RECEIVED";

            /// <summary>
            /// Returns ready SmsMessage objects stored under "pdus", where Android decodes raw PDU
            /// bytes from that extra.
            /// </summary>
            public static global::Android.Telephony.SmsMessage[]? GetMessagesFromIntent(Intent? intent)
                => intent?.ExtrasMap.Map.GetValueOrDefault("pdus") as global::Android.Telephony.SmsMessage[];
        }
    }
}
