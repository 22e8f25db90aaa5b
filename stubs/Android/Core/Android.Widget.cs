// Stand-in for Mono.Android's Android.Widget types: layouts, text views, buttons, edit texts and toasts (kept for the host).
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using AndroidStandIn;

namespace Android.Widget;

public enum Orientation { Horizontal = 0, Vertical = 1 }

public class LinearLayout : ViewGroup
{
    public LinearLayout(Context? context) : base(context) { }
    public virtual Orientation Orientation { get; set; }

    public new class LayoutParams : MarginLayoutParams
    {
        public LayoutParams(int width, int height) : base(width, height) { }
        public LayoutParams(int width, int height, float weight) : base(width, height) => Weight = weight;
        public float Weight { get; set; }
    }
}

public class FrameLayout : ViewGroup
{
    public FrameLayout(Context? context) : base(context) { }
}

public class ScrollView : FrameLayout
{
    public ScrollView(Context? context) : base(context) { }
}

public class TextView : View
{
    private string _text = "";
    public TextView(Context? context) : base(context) { }
    internal Color TextColor;
    internal (float Add, float Mult) LineSpacing = (0, 1);
    internal TypefaceStyle Style;
    public string? Text { get => _text; set => _text = value ?? ""; }
    public string? Hint { get; set; }
    public virtual float TextSize { get; set; } = 14;
    public virtual Typeface? Typeface { get; set; }
    public virtual TextUtils.TruncateAt? Ellipsize { get; set; }
    public virtual InputTypes InputType { get; set; }
    public virtual void SetTextColor(Color color) => TextColor = color;
    public virtual void SetLineSpacing(float add, float mult) => LineSpacing = (add, mult);
    public virtual void SetTypeface(Typeface? tf, TypefaceStyle style) { Typeface = tf; Style = style; }
}

public class EditText : TextView
{
    public EditText(Context? context) : base(context) { }
}

public class Button : TextView
{
    public Button(Context? context) : base(context) { }
}

public enum ToastLength { Short = 0, Long = 1 }

public class Toast : Java.Lang.Object
{
    private readonly string? _text;
    private Toast(string? text) => _text = text;

    public static Toast? MakeText(Context? context, string? text, ToastLength duration)
    {
        // Any thread but the main one is rejected, even one that has prepared its own Looper,
        // which Android allows.
        if (!Device.IsMainThread)
            throw new Java.Lang.RuntimeException("Can't toast on a thread that has not called Looper.prepare()");
        return new(text);
    }

    /// <summary>
    /// Show only records the text for the host; nothing is displayed or timed.
    /// </summary>
    public virtual void Show() => Device.AddToast(_text ?? "");
}
