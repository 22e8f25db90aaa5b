// Stand-in for Mono.Android's Android.Graphics.Drawables backgrounds (colours and corner radius kept, nothing drawn).
namespace Android.Graphics.Drawables;

public abstract class Drawable : Java.Lang.Object
{
}

public class GradientDrawable : Drawable
{
    internal int[]? Colors;
    internal float CornerRadius;
    public GradientDrawable() { }
    /// <summary>
    /// The orientation is ignored and only the colours are kept.
    /// </summary>
    public GradientDrawable(Orientation? orientation, int[]? colors) => Colors = colors;
    public virtual void SetColor(int argb) => Colors = [argb];
    public virtual void SetCornerRadius(float radius) => CornerRadius = radius;

    public sealed class Orientation : Java.Lang.Enum
    {
        private Orientation() { }
        public static Orientation TlBr { get; } = new();
    }
}
