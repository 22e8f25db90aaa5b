// Stand-in for Mono.Android's Java.Lang types: the base Object, String, Class, Enum, JavaSystem and exceptions.
namespace Java.Lang;

/// <summary>
/// Holds no JNI handle or Java peer, unlike Mono.Android's Java.Lang.Object, so nothing here
/// reaches a Java VM.
/// </summary>
public class Object
{
}

public sealed class String(string value) : Object
{
    public override string ToString() => value;
}

public abstract class Enum : Object
{
    private protected Enum() { }
}

public sealed class Class : Object
{
    private Class(System.Type type) => Name = AndroidStandIn.Device.ComponentClassName(type);
    public string Name { get; }
    public static Class FromType(System.Type type) => new(type);
}

public sealed class JavaSystem : Object
{
    public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

public class Throwable(string? message) : System.Exception(message);

public class Exception(string? message) : Throwable(message);

public class RuntimeException(string? message) : Exception(message);

public class IllegalArgumentException(string? message) : RuntimeException(message);

public class IllegalStateException(string? message) : RuntimeException(message);

public class SecurityException(string? message) : RuntimeException(message);
