// Stand-in for the Play services Android.Gms.Tasks.Task binding (a task that is already complete).
namespace Android.Gms.Tasks;

public abstract class Task : Java.Lang.Object
{
    public abstract bool IsComplete { get; }
    public abstract bool IsSuccessful { get; }
    public abstract Java.Lang.Object? Result { get; }
    public abstract Java.Lang.Exception? Exception { get; }
}

internal sealed class CompletedTask(Java.Lang.Object? result, Java.Lang.Exception? exception) : Task
{
    public override bool IsComplete => true;
    public override bool IsSuccessful => exception is null;
    public override Java.Lang.Object? Result => result;
    public override Java.Lang.Exception? Exception => exception;
}
