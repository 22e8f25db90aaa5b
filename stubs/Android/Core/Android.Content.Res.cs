// Stand-in for Mono.Android's Android.Content.Res types: the app's assets (read from the build output's Assets folder) and display resources.
using Android.Util;

namespace Android.Content.Res;

public sealed class AssetManager : Java.Lang.Object
{
    private readonly string _folder;
    internal AssetManager(string folder) => _folder = folder;

    public Stream Open(string fileName)
    {
        var path = Path.Combine(_folder, fileName);
        return File.Exists(path) ? File.OpenRead(path) : throw new Java.IO.FileNotFoundException(fileName);
    }
}

public class Resources : Java.Lang.Object
{
    private static readonly Resources _system = new();
    internal Resources() { }
    public static Resources? System => _system;
    public virtual DisplayMetrics? DisplayMetrics { get; } = new();
}
