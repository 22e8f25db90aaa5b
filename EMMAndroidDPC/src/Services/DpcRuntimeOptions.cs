namespace EMM.AndroidDPC.Services;

public class DpcRuntimeOptions
{
    public int KeepAliveAlarmIntervalSeconds { get; set; } = 300;

    public int BackgroundPollIntervalSeconds { get; set; } = 60;

#if DEBUG
    public bool ShowDeveloperScreen { get; set; } = true;
#else
    public bool ShowDeveloperScreen { get; set; }
#endif
}
