// Stand-in for Mono.Android's Android.Text input types and TextUtils.TruncateAt.
namespace Android.Text;

[Flags]
public enum InputTypes { ClassNumber = 2 }

public class TextUtils : Java.Lang.Object
{
    public sealed class TruncateAt : Java.Lang.Enum
    {
        private TruncateAt() { }
        public static TruncateAt End { get; } = new();
    }
}
