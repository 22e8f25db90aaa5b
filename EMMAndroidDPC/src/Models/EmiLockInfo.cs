/*
 * Data carriers for the content of the EMI lock screen (customer, agreement, amount, due date,
 * contacts) and for a reminder message with the same payment details.
 */
namespace EMM.AndroidDPC.Models;

public class EmiLockInfo
{
    public bool IsLocked { get; set; }

    public string CustomerName { get; set; } = "";

    public string DeviceId { get; set; } = "";

    public string AgreementNo { get; set; } = "";

    public decimal EmiAmount { get; set; }

    public string DueDateText { get; set; } = "";

    public string RetailerName { get; set; } = "";

    public string RetailerPhone { get; set; } = "";

    public string AdminPhone { get; set; } = "";

    public string SupportMessage { get; set; } = "";
}

public class EmiReminderInfo
{
    /// <summary>
    /// Defaults to a generic title, so a reminder built without setting Title still has a heading.
    /// </summary>
    public string Title { get; set; } = "EMI Reminder";

    public string Message { get; set; } = "";

    public string RetailerName { get; set; } = "";

    public string RetailerPhone { get; set; } = "";

    public string DueDateText { get; set; } = "";

    public decimal EmiAmount { get; set; }
}
