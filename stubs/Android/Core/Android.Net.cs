// Stand-in for Mono.Android's Android.Net.Uri (parsed from a string, kept as written).
namespace Android.Net;

public abstract class Uri : Java.Lang.Object
{
    private protected Uri() { }
    public abstract string? Scheme { get; }
    public abstract string? SchemeSpecificPart { get; }
    public static Uri? Parse(string? uriString) => new StringUri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

    private sealed class StringUri(string text) : Uri
    {
        public override string? Scheme => text.IndexOf(':') is > 0 and var i ? text[..i] : null;
        public override string? SchemeSpecificPart => text[(text.IndexOf(':') + 1)..];
        public override string ToString() => text;
    }
}
