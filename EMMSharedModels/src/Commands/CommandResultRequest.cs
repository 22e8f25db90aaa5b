/*
 * Carries one device command's outcome. Strings start empty, and the execution time defaults to
 * the object's creation time in UTC.
 */
namespace EMM.Shared.Models.Commands;

public class CommandResultRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public string CommandId { get; set; } = "";
    public string CommandType { get; set; } = "";
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
}
