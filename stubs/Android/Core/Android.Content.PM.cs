// Stand-in for Mono.Android's Android.Content.PM enums used by the manifest attributes and permission checks.
namespace Android.Content.PM;

[Flags]
public enum ConfigChanges { Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096 }

[Flags]
public enum ForegroundService { TypeDataSync = 1 }

public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2 }

public enum Permission { Denied = -1, Granted = 0 }
