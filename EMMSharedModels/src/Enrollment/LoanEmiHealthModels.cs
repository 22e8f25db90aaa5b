/*
 * Models a financed device loan and derives its installment (EMI) schedule from it. The loan holds
 * the product, down payment, EMI count and amount, release state, documents and recorded payments.
 * LoanEmiScheduleCalculator.BuildSchedule dates each installment from FirstEmiDate and EmiType. It
 * matches recorded payments by installment number to mark each item Paid, Overdue, Due Today or
 * Upcoming, and flags one item as next due. GetNextActionableEmi builds on that schedule, while
 * AreAllEmisPaid reads the payment list directly. Mark-paid requests identify an installment, and
 * their responses can carry the updated LoanDetailsDto back.
 */
namespace EMM.Shared.Models.Enrollment;

public class LoanDetailsDto
{
    public string ProductName { get; set; } = "";
    public decimal ProductPrice { get; set; }
    public decimal ProcessingFees { get; set; }
    public decimal DownPayment { get; set; }
    public decimal LoanAmount { get; set; }
    public int NumberOfEmis { get; set; }
    public decimal ActualEmiAmount { get; set; }
    public DateTime? FirstEmiDate { get; set; }
    public string EmiType { get; set; } = "Monthly";
    public bool AutoLockEnabled { get; set; }
    public bool AutoReminderEnabled { get; set; }
    public bool IsReleased { get; set; }
    public DateTime? ReleasedAtUtc { get; set; }
    public string ReleasedByUserId { get; set; } = "";
    public string ReleasedByUserName { get; set; } = "";
    public List<LoanDocumentDto> Documents { get; set; } = new();
    public List<LoanEmiPaymentDto> Payments { get; set; } = new();
}

public class LoanDocumentDto
{
    public string DocumentType { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Base64Content { get; set; } = "";
    public string BlobName { get; set; } = "";
    public string BlobUrl { get; set; } = "";
    public DateTime? UploadedAtUtc { get; set; }
}

public class LoanEmiPaymentDto
{
    public int InstallmentNumber { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to the UTC time when the object is constructed, so a payment built without an
    /// explicit time counts as paid at creation.
    /// </summary>
    public DateTime PaidAtUtc { get; set; } = DateTime.UtcNow;
    public string Reference { get; set; } = "";
    public string MarkedByUserId { get; set; } = "";
    public string MarkedByUserName { get; set; } = "";
}

public class LoanEmiScheduleItemDto
{
    public int InstallmentNumber { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public bool IsOverdue { get; set; }
    public bool IsDueToday { get; set; }
    public bool IsNextDue { get; set; }
    public bool IsPaid { get; set; }
    public string Status { get; set; } = "Upcoming";
    public DateTime? PaidAtUtc { get; set; }
    public string PaymentReference { get; set; } = "";
    public string MarkedByUserName { get; set; } = "";

    /// <summary>
    /// Both flags mirror IsPaid, so exactly one of them is true for any item.
    /// </summary>
    public bool CanMarkPaid => !IsPaid;
    public bool CanUnmarkPaid => IsPaid;

    /// <summary>
    /// Empty for unpaid items. Paid items show the date as day, abbreviated month and four-digit
    /// year, adding the marker's name only when one is present. If PaidAtUtc is null, the date part
    /// comes out empty.
    /// </summary>
    public string PaymentInfo => IsPaid
        ? string.IsNullOrWhiteSpace(MarkedByUserName)
            ? $"Paid {PaidAtUtc:dd MMM yyyy}"
            : $"Paid {PaidAtUtc:dd MMM yyyy} by {MarkedByUserName}"
        : "";

    /// <summary>
    /// Chooses a colour in the same priority order as BuildSchedule's Status: paid first, then
    /// overdue, then due today, otherwise upcoming.
    /// </summary>
    public string StatusTextColor => IsPaid
        ? "#166534"
        : IsOverdue
            ? "#B91C1C"
            : IsDueToday
                ? "#92400E"
                : "#1D4ED8";
}

public class MarkLoanEmiPaidRequest
{
    public string DeviceEnrollmentId { get; set; } = "";
    public int InstallmentNumber { get; set; }
    public string Reference { get; set; } = "";
    public DateTime? PaidAtUtc { get; set; }
}

public class MarkLoanEmiPaidResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string DeviceEnrollmentId { get; set; } = "";
    public LoanDetailsDto? LoanDetails { get; set; }
}

public static class LoanEmiScheduleCalculator
{
    /// <summary>
    /// Returns false for a null loan or a non-positive EMI count. Otherwise it is true only when
    /// every installment from 1 to NumberOfEmis has at least one payment; duplicates and numbers
    /// beyond the count do not matter. For example, with 3 EMIs, payments numbered 1, 3, 3 and 4
    /// give false because 2 is missing.
    /// </summary>
    public static bool AreAllEmisPaid(LoanDetailsDto? loanDetails)
    {
        if (loanDetails == null || loanDetails.NumberOfEmis <= 0)
        {
            return false;
        }

        // A null Payments list is treated as no payments, and non-positive installment numbers are
        // ignored.
        var paidInstallments = loanDetails.Payments?
            .Where(x => x.InstallmentNumber > 0)
            .Select(x => x.InstallmentNumber)
            .Distinct()
            .ToHashSet() ?? new HashSet<int>();

        return Enumerable.Range(1, loanDetails.NumberOfEmis).All(paidInstallments.Contains);
    }

    public static IReadOnlyList<LoanEmiScheduleItemDto> BuildSchedule(
        LoanDetailsDto? loanDetails,
        DateTime? today = null)
    {
        // Without a first date, a positive count and a positive amount, no schedule can be dated
        // or priced, so an empty list is returned.
        if (loanDetails?.FirstEmiDate == null ||
            loanDetails.NumberOfEmis <= 0 ||
            loanDetails.ActualEmiAmount <= 0)
        {
            return Array.Empty<LoanEmiScheduleItemDto>();
        }

        // The optional today argument lets callers fix the reference day. Time parts are dropped
        // so that overdue and due-today checks compare calendar days only.
        var referenceDate = (today ?? DateTime.Today).Date;
        var firstEmiDate = loanDetails.FirstEmiDate.Value.Date;
        // Several payments for the same installment collapse to the one with the latest PaidAtUtc.
        // That payment supplies the date, reference and marker shown on the item.
        var paymentLookup = loanDetails.Payments
            .Where(x => x.InstallmentNumber > 0)
            .GroupBy(x => x.InstallmentNumber)
            .ToDictionary(
                x => x.Key,
                x => x.OrderByDescending(payment => payment.PaidAtUtc).First());

        var schedule = new List<LoanEmiScheduleItemDto>();

        for (var index = 0; index < loanDetails.NumberOfEmis; index++)
        {
            var installmentNumber = index + 1;
            // The index starts at 0, so installment 1 falls exactly on the first EMI date.
            var dueDate = AddPeriod(firstEmiDate, loanDetails.EmiType, index);
            paymentLookup.TryGetValue(installmentNumber, out var payment);

            var isPaid = payment != null;
            // Only unpaid items can be overdue or due today. For example, with monthly EMIs
            // starting on the 10th and a reference day of the 10th of the next month, an unpaid
            // installment 1 is Overdue and installment 2 is Due Today.
            var isOverdue = !isPaid && dueDate.Date < referenceDate;
            var isDueToday = !isPaid && dueDate.Date == referenceDate;

            schedule.Add(new LoanEmiScheduleItemDto
            {
                InstallmentNumber = installmentNumber,
                DueDate = dueDate,
                Amount = loanDetails.ActualEmiAmount,
                IsOverdue = isOverdue,
                IsDueToday = isDueToday,
                IsPaid = isPaid,
                PaidAtUtc = payment?.PaidAtUtc,
                PaymentReference = payment?.Reference ?? "",
                MarkedByUserName = payment?.MarkedByUserName ?? "",
                Status = isPaid
                    ? "Paid"
                    : isOverdue
                        ? "Overdue"
                        : isDueToday
                            ? "Due Today"
                            : "Upcoming"
            });
        }

        // Picks the first unpaid item that is due today or later. When every unpaid item is
        // overdue, it falls back to the last unpaid one. When all items are paid, nothing is
        // flagged.
        var nextDue = schedule.FirstOrDefault(x => !x.IsPaid && !x.IsOverdue)
            ?? schedule.LastOrDefault(x => !x.IsPaid);

        if (nextDue != null)
        {
            nextDue.IsNextDue = true;
        }

        return schedule;
    }

    public static LoanEmiScheduleItemDto? GetNextActionableEmi(
        LoanDetailsDto? loanDetails,
        DateTime? today = null)
    {
        var schedule = BuildSchedule(loanDetails, today);

        // Prefers the earliest unpaid item that is overdue or due today, then the flagged next-due
        // item. Returns null when the schedule is empty or fully paid.
        return schedule.FirstOrDefault(x => !x.IsPaid && (x.IsOverdue || x.IsDueToday))
            ?? schedule.FirstOrDefault(x => !x.IsPaid && x.IsNextDue)
            ?? schedule.FirstOrDefault(x => !x.IsPaid);
    }

    private static DateTime AddPeriod(DateTime firstDate, string emiType, int index)
    {
        // EmiType is trimmed and matched case-insensitively. Weekly adds 7 days per index and
        // quarterly adds 3 months; anything else, including null, is monthly. Each date is
        // computed from the first date, so month-end clamping does not accumulate. For example,
        // from 31 Jan monthly, index 1 clamps to the end of February, while index 2 is 31 Mar.
        return emiType?.Trim().ToLowerInvariant() switch
        {
            "weekly" => firstDate.AddDays(index * 7),
            "quarterly" => firstDate.AddMonths(index * 3),
            _ => firstDate.AddMonths(index)
        };
    }
}
