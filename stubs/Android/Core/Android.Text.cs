// Stand-in for Mono.Android's Android.Text input types and TextUtils.TruncateAt.
namespace Android.Text;

[Flags]
public enum InputTypes { ClassText = 1, ClassNumber = 2 }

public class TextUtils : Java.Lang.Object
{
    public sealed class TruncateAt : Java.Lang.Enum
    {
        private TruncateAt(string name) : base(name) { }
        public static TruncateAt End { get; } = new("END");
    }
}
