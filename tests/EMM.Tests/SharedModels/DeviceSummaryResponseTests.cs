/*
 * Table-driven checks of the labels DeviceSummaryResponse derives from its fields: released state,
 * loan status, automation status, protection detail and unlock code. The Device helper turns a
 * comma-separated flag string into a response. When a date flag is present, it also adds a loan
 * built with LoanEmiScheduleTests.Loan, so each row reads as a scenario and its expected label.
 */
using EMM.Shared.Models.Device;

namespace EMM.Tests.SharedModels;

public class DeviceSummaryResponseTests
{
    // setup: comma-separated flags; loan details appear with any of overdue/today/upcoming/paid
    private static DeviceSummaryResponse Device(string setup, string protection = "Healthy")
    {
        // An empty setup splits into one empty flag that matches nothing: no loan, an empty loan
        // id and status ACTIVE.
        var flags = setup.Split(',');
        var device = new DeviceSummaryResponse
        {
            LoanId = flags.Contains("id") ? "L-1" : "",
            Status = flags.Contains("released") ? "released" : "ACTIVE",
            ProtectionStatus = protection,
            HasPendingAutoLock = flags.Contains("pendingLock"),
            HasPendingAutoReminder = flags.Contains("pendingReminder")
        };
        var today = DateTime.Today;
        // The first matching date flag wins, in the order overdue, paid, today, upcoming. Overdue
        // and paid both start 70 days back and differ only in the third argument.
        var loan = flags.Contains("overdue") ? LoanEmiScheduleTests.Loan(today.AddDays(-70), 3, "1")
            : flags.Contains("paid") ? LoanEmiScheduleTests.Loan(today.AddDays(-70), 3, "1,2,3")
            : flags.Contains("today") ? LoanEmiScheduleTests.Loan(today, 3)
            : flags.Contains("upcoming") ? LoanEmiScheduleTests.Loan(today.AddDays(5), 3)
            : null;
        // Loan flags apply only when a date flag made a loan, so "loanReleased" on its own has no
        // effect.
        if (loan != null)
        {
            loan.IsReleased = flags.Contains("loanReleased");
            loan.AutoLockEnabled = flags.Contains("autoLock");
            loan.AutoReminderEnabled = flags.Contains("autoReminder");
        }

        device.LoanDetails = loan;
        return device;
    }

    /// <summary>
    /// Released holds when the loan is released, the status is "released" or protection is
    /// "Released"; an active loan on its own is not released.
    /// </summary>
    [Theory]
    [InlineData("upcoming,loanReleased", "Healthy", true)]
    [InlineData("released", "Healthy", true)]
    [InlineData("", "Released", true)]
    [InlineData("upcoming", "Healthy", false)]
    public void ReleasedComesFromLoanStatusOrProtection(string setup, string protection, bool expected)
    {
        Assert.Equal(expected, Device(setup, protection).IsReleased);
    }

    /// <summary>
    /// Each row adds a higher-ranked condition; with "overdue,released" the release wins over the
    /// overdue EMI.
    /// </summary>
    [Theory]
    [InlineData("", "No loan")]
    [InlineData("overdue,released", "Loan released")]
    [InlineData("paid", "Loan completed")]
    [InlineData("id", "Loan ID only")]
    [InlineData("overdue", "EMI overdue")]
    [InlineData("today", "EMI due today")]
    [InlineData("upcoming", "Loan active")]
    public void LoanStatusLabelFollowsPrecedence(string setup, string expected)
    {
        Assert.Equal(expected, Device(setup).LoanStatusLabel);
    }

    /// <summary>
    /// Release outranks completion, completion a pending lock, a pending lock a pending reminder,
    /// and a pending reminder the auto flags. No loan and no id gives an empty label.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("upcoming,released,pendingLock", "Released")]
    [InlineData("paid,pendingLock", "Completed - release pending")]
    [InlineData("upcoming,pendingLock,pendingReminder", "Auto lock queued")]
    [InlineData("upcoming,pendingReminder,autoLock", "Auto reminder queued")]
    [InlineData("id", "Manual EMI control")]
    [InlineData("upcoming,autoLock,autoReminder", "Monitoring: auto lock + auto reminder")]
    [InlineData("upcoming", "Manual EMI control")]
    public void AutomationLabelFollowsPrecedence(string setup, string expected)
    {
        Assert.Equal(expected, Device(setup).LoanAutomationStatusLabel);
    }

    /// <summary>
    /// Only the start of the detail is compared. "Offline" with a released loan says the loan is
    /// released, while "Agent Missing" keeps its own text. Non-empty MissingPermissions leads the
    /// Needs Attention text, and an unknown status is echoed back.
    /// </summary>
    [Theory]
    [InlineData("released", "Agent Missing", "", "Running Agent heartbeat stopped")]
    [InlineData("released", "Offline", "", "Loan is released")]
    [InlineData("", "Limited Protection", "", "Xiaomi/Redmi/POCO")]
    [InlineData("", "offline", "", "No recent heartbeat")]
    [InlineData("", "Restricted", "", "Device is restricted")]
    [InlineData("", "Needs Attention", "Overlay", "Overlay")]
    [InlineData("", "Needs Attention", "", "One or more protection permissions")]
    [InlineData("", "Pending", "", "Device setup has not completed")]
    [InlineData("", "DeviceOwner", "", "Protection heartbeat is healthy")]
    [InlineData("", "Custom", "", "Custom")]
    public void ProtectionDetailFollowsPrecedence(string setup, string protection, string missing, string expected)
    {
        var device = Device(setup, protection);
        device.MissingPermissions = missing;

        Assert.StartsWith(expected, device.ProtectionStatusDetail);
    }

    /// <summary>
    /// Empty identifiers give "-". The sample row pins the exact code, so any change in how the
    /// four identifiers are combined fails here.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", "-")]
    [InlineData("ENR-1", "356938035643809", "356938035643817", "9876543210", "560506")]
    public void UnlockCodeHashesIdentifiers(string id, string imei1, string imei2, string mobile, string expected)
    {
        var device = new DeviceSummaryResponse { DeviceEnrollmentId = id, Imei1 = imei1, Imei2 = imei2, MobileNumber = mobile };

        Assert.Equal(expected, device.UnlockCodeLabel);
    }
}
