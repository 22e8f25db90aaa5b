// Stand-in for Mono.Android's Android.Net.Uri (parsed from a string, kept as written).
namespace Android.Net;

public abstract class Uri : Java.Lang.Object
{
    private protected Uri() { }
    public static Uri? Parse(string? uriString) => new StringUri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

    private sealed class StringUri(string text) : Uri
    {
        public override string ToString() => text;
    }
}
