// Stand-in for Mono.Android's Android.Runtime.JniHandleOwnership (the application's constructor argument).
namespace Android.Runtime;

public enum JniHandleOwnership { DoNotTransfer = 0 }
