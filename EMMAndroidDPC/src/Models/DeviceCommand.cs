/*
 * Plain data carriers for a command addressed to the device and the outcome reported after running
 * it; the result repeats the command's CommandId and Type so the two can be matched.
 */
namespace EMM.AndroidDPC.Models;

public class DeviceCommand
{
    /// <summary>
    /// Defaults to a new GUID as 32 hex digits with no hyphens ("N" format), so each instance gets
    /// its own id unless one is assigned.
    /// </summary>
    public string CommandId { get; set; } = Guid.NewGuid().ToString("N");

    public string Type { get; set; } = "";

    public string PackageName { get; set; } = "";

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    public string DueDateText { get; set; } = "";

    public string RetailerName { get; set; } = "";

    public string RetailerPhone { get; set; } = "";

    public decimal EmiAmount { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class DeviceCommandResult
{
    public bool Success { get; set; }

    public string CommandId { get; set; } = "";

    public string Type { get; set; } = "";

    public string Message { get; set; } = "";

    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
}
