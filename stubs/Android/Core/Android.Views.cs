// Stand-in for Mono.Android's Android.Views types: views keep their properties, children and click handlers; nothing is drawn.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views;

public enum ViewStates { Visible = 0 }

[Flags]
public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024, ShowWhenLocked = 524288, TurnScreenOn = 2097152 }

public class Window : Java.Lang.Object
{
    internal WindowManagerFlags Flags;
    internal Window() { }
    public virtual void AddFlags(WindowManagerFlags flags) => Flags |= flags;
}

public class View : Java.Lang.Object
{
    internal ViewGroup? ParentGroup;
    internal (int Left, int Top, int Right, int Bottom) Padding;
    internal Color? BackgroundColor;
    public View(Context? context) => Context = context;
    public Context? Context { get; }
    public virtual ViewStates Visibility { get; set; }
    public virtual ViewGroup.LayoutParams? LayoutParameters { get; set; }
    public virtual Drawable? Background { get; set; }
    public event EventHandler? Click;
    public virtual void SetPadding(int left, int top, int right, int bottom) => Padding = (left, top, right, bottom);
    /// <summary>
    /// Background is left as it was, whereas Android replaces it with a ColorDrawable.
    /// </summary>
    public virtual void SetBackgroundColor(Color color) => BackgroundColor = color;

    public virtual bool PerformClick()
    {
        if (Click is null)
            return false;
        Click(this, EventArgs.Empty);
        return true;
    }
}

public abstract class ViewGroup : View
{
    private readonly List<View> _children = new();
    protected ViewGroup(Context? context) : base(context) { }
    public virtual int ChildCount => _children.Count;
    public virtual View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
    public virtual void AddView(View? child) => Attach(child);

    public virtual void AddView(View? child, LayoutParams? @params)
    {
        if (child is not null)
            child.LayoutParameters = @params;
        Attach(child);
    }

    private void Attach(View? child)
    {
        if (child is null)
            throw new Java.Lang.IllegalArgumentException("Cannot add a null child view to a ViewGroup");
        if (child.ParentGroup is not null)
            throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
        child.ParentGroup = this;
        _children.Add(child);
    }

    public class LayoutParams : Java.Lang.Object
    {
        public const int MatchParent = -1;
        public const int WrapContent = -2;
        public LayoutParams(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MarginLayoutParams : LayoutParams
    {
        public MarginLayoutParams(int width, int height) : base(width, height) { }
        public int LeftMargin { get; set; }
        public int TopMargin { get; set; }
        public int RightMargin { get; set; }
        public int BottomMargin { get; set; }

        public virtual void SetMargins(int left, int top, int right, int bottom)
            => (LeftMargin, TopMargin, RightMargin, BottomMargin) = (left, top, right, bottom);
    }
}
