// Stand-in for Mono.Android's Android.Graphics colours and typefaces (values only; nothing is drawn).
using System.Globalization;

namespace Android.Graphics;

public struct Color
{
    private readonly int _argb;
    public Color(int argb) => _argb = argb;
    public static Color White => new(-1);
    public int ToArgb() => _argb;
    public static implicit operator int(Color c) => c._argb;
    public static Color Rgb(int red, int green, int blue) => new(unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue);

    /// <summary>
    /// Only #RRGGBB and #AARRGGBB parse. Colour names such as red, which Android accepts, throw
    /// here.
    /// </summary>
    public static Color ParseColor(string colorString)
    {
        var hex = colorString.StartsWith('#') ? colorString[1..] : "";
        if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, null, out var v))
            return new(unchecked((int)(hex.Length == 6 ? 0xFF000000 | v : v)));
        throw new Java.Lang.IllegalArgumentException("Unknown color");
    }
}

public enum TypefaceStyle { Normal = 0, Bold = 1 }

public class Typeface : Java.Lang.Object
{
    private Typeface() { }
    public static Typeface? Default { get; } = new();
    public static Typeface? DefaultBold { get; } = new();
}
