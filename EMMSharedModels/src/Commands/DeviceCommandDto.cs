/*
 * Command record addressed to one enrolled device, with a command type, optional package, message
 * and EMI reminder fields, and an executed flag.
 */
using System;

namespace EMM.Shared.Models.Commands;

public class DeviceCommandDto
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex GUID (format "N", no dashes) unless the
    /// caller sets one.
    /// </summary>
    public string CommandId { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceEnrollmentId { get; set; } = "";
    public string CommandType { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public decimal EmiAmount { get; set; }
    public string DueDateText { get; set; } = "";
    public string RetailerName { get; set; } = "";
    public string RetailerPhone { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsExecuted { get; set; }
}
