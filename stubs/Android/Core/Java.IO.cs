// Stand-in for Mono.Android's Java.IO exceptions that the asset reader throws.
namespace Java.IO;

public class IOException(string? message) : Java.Lang.Exception(message);

public class FileNotFoundException(string? message) : IOException(message);
