/*
 * Checks how the EMI schedule calculator turns a loan's first date, count, frequency and recorded
 * payments into dated instalments with statuses. It also checks how the calculator picks the next
 * instalment to act on and decides whether the loan is fully paid. Each case is measured against a
 * fixed reference date.
 */
using EMM.Shared.Models.Enrollment;

namespace EMM.Tests.SharedModels;

public class LoanEmiScheduleTests
{
    /// <summary>
    /// Payments come from comma-separated instalment numbers, and repeats stay separate; an empty
    /// string yields no payments because empty entries are dropped.
    /// </summary>
    internal static LoanDetailsDto Loan(DateTime first, int count, string paid = "", string type = "Monthly") => new()
    {
        FirstEmiDate = first,
        NumberOfEmis = count,
        ActualEmiAmount = 1000,
        EmiType = type,
        Payments = paid.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(n => new LoanEmiPaymentDto { InstallmentNumber = int.Parse(n) }).ToList()
    };

    private static readonly DateTime Mar15 = new(2026, 3, 15);

    /// <summary>
    /// Weekly steps seven days, so 1 Jan gives 15 Jan for instalment 3; type is trimmed and
    /// case-insensitive; a 31 Jan start clamps to 28 Feb.
    /// </summary>
    [Theory]
    [InlineData("Weekly", "2026-01-01", 3, "2026-01-15")]
    [InlineData("Monthly", "2026-01-15", 3, "2026-03-15")]
    [InlineData(" quarterly ", "2026-01-15", 3, "2026-07-15")]
    [InlineData("Monthly", "2026-01-31", 2, "2026-02-28")]
    public void DueDateFollowsEmiType(string type, string first, int instalment, string expected)
    {
        var schedule = LoanEmiScheduleCalculator.BuildSchedule(Loan(DateTime.Parse(first), 4, type: type), Mar15);

        Assert.Equal(DateTime.Parse(expected), schedule[instalment - 1].DueDate);
    }

    [Fact]
    public void StatusIsPaidThenOverdueThenDueTodayThenUpcoming()
    {
        // A 23:00 reference still makes 15 March Due Today, so time of day is ignored, and next
        // due skips overdue instalment 2.
        var schedule = LoanEmiScheduleCalculator.BuildSchedule(
            Loan(new DateTime(2026, 1, 15), 4, "1"), Mar15.AddHours(23));

        Assert.Equal(new[] { "Paid", "Overdue", "Due Today", "Upcoming" }, schedule.Select(x => x.Status));
        Assert.Equal(new[] { 3 }, schedule.Where(x => x.IsNextDue).Select(x => x.InstallmentNumber));
    }

    [Fact]
    public void NextDueIsLastUnpaidWhenEveryUnpaidIsOverdue()
    {
        // Every 2025 monthly date precedes the reference, so unpaid 2 and 4 are both overdue and
        // the later one is flagged.
        var schedule = LoanEmiScheduleCalculator.BuildSchedule(
            Loan(new DateTime(2025, 1, 15), 4, "1,3"), Mar15);

        Assert.Equal(new[] { 4 }, schedule.Where(x => x.IsNextDue).Select(x => x.InstallmentNumber));
    }

    /// <summary>
    /// With every instalment paid, no instalment is returned, and the test reads that null as 0.
    /// </summary>
    [Theory]
    [InlineData("1", 2)]
    [InlineData("1,2", 3)]
    [InlineData("1,2,3,4", 0)]
    public void NextActionablePrefersOldestOverdueThenDueToday(string paid, int expected)
    {
        var next = LoanEmiScheduleCalculator.GetNextActionableEmi(Loan(new DateTime(2026, 1, 15), 4, paid), Mar15);

        Assert.Equal(expected, next?.InstallmentNumber ?? 0);
    }

    [Fact]
    public void NextActionableIsNextDueWhenNothingIsDue()
    {
        var next = LoanEmiScheduleCalculator.GetNextActionableEmi(Loan(new DateTime(2026, 4, 15), 4, "1"), Mar15);

        Assert.Equal(2, next?.InstallmentNumber);
    }

    /// <summary>
    /// Order and duplicates don't matter, but a missing, zero or out-of-range number fails, and
    /// zero instalments never count as paid.
    /// </summary>
    [Theory]
    [InlineData(3, "3,1,2,2", true)]
    [InlineData(3, "1,2,2", false)]
    [InlineData(3, "0,1,2", false)]
    [InlineData(3, "1,2,4", false)]
    [InlineData(0, "", false)]
    public void AllPaidNeedsEveryInstalmentOnce(int count, string paid, bool expected)
    {
        Assert.Equal(expected, LoanEmiScheduleCalculator.AreAllEmisPaid(Loan(Mar15, count, paid)));
    }
}
