// Example: a loan's EMI schedule and device-summary labels, and a device's offline unlock code.
using System.Globalization;
using EMM.Shared.Models.Device;
using EMM.Shared.Models.Enrollment;

// The invariant culture keeps number and date output the same on every machine; for example, 2500
// prints as 2,500.00 under N2.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Option names match without regard to case, and a repeated name keeps its last value.
var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
// Arguments are read as name-value pairs; a trailing lone argument is skipped here and then
// rejected by the odd-count check below.
for (var i = 0; i + 1 < args.Length; i += 2)
{
    // Only names are checked, so "--first --count" would take "--count" as the value of first.
    if (!args[i].StartsWith("--", StringComparison.Ordinal))
    {
        return Usage($"unexpected argument '{args[i]}'");
    }

    // The two dashes are cut off, so "--imei1" is stored as "imei1".
    options[args[i][2..]] = args[i + 1];
}

string Option(string name) => options.TryGetValue(name, out var value) ? value : "";

// A loan is requested by --first alone, and a device by any one of its four options.
var hasLoan = options.ContainsKey("first");
var hasDevice = new[] { "enrollment", "imei1", "imei2", "mobile" }.Any(options.ContainsKey);
if (args.Length % 2 != 0 || (!hasLoan && !hasDevice))
{
    return Usage("give a loan (--first), a device (--enrollment/--imei1/--imei2/--mobile), or both");
}

var device = new DeviceSummaryResponse
{
    DeviceEnrollmentId = Option("enrollment"),
    Imei1 = Option("imei1"),
    Imei2 = Option("imei2"),
    MobileNumber = Option("mobile")
};

if (hasLoan)
{
    // All three options must parse, or usage is printed; a missing option reads as an empty string
    // and fails its parse.
    if (!DateTime.TryParseExact(Option("first"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first)
        || !int.TryParse(Option("count"), out var count)
        || !decimal.TryParse(Option("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
    {
        return Usage("--first yyyy-MM-dd, --count N and --amount N are needed for a loan");
    }

    // "1, 2,,3" splits into 1, 2 and 3; without --paid, the payment list is empty.
    var paidText = Option("paid").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // Unreadable numbers become -1 so that one check can reject them; "1,x" gives 1 and -1, which
    // prints usage.
    var paid = paidText.Select(n => int.TryParse(n, out var number) ? number : -1).ToList();
    if (paid.Contains(-1))
    {
        return Usage("--paid takes instalment numbers, e.g. 1,2");
    }

    var loan = new LoanDetailsDto
    {
        ProductName = Option("product"),
        FirstEmiDate = first,
        NumberOfEmis = count,
        ActualEmiAmount = amount,
        LoanAmount = amount * count, // no principal given: the EMIs' total stands for it
        EmiType = options.TryGetValue("type", out var type) ? type : "Monthly",
        Payments = paid.Select(n => new LoanEmiPaymentDto { InstallmentNumber = n }).ToList()
    };
    device.LoanDetails = loan;

    Console.WriteLine($"Schedule ({loan.EmiType}, today {DateTime.Today:yyyy-MM-dd}):");
    foreach (var item in LoanEmiScheduleCalculator.BuildSchedule(loan))
    {
        // The instalment number and amount are right-aligned in columns of 3 and 10, and the
        // status is padded to 9; TrimEnd drops that padding when no marker follows.
        Console.WriteLine($"  {item.InstallmentNumber,3}  {item.DueDate:yyyy-MM-dd}  {item.Amount,10:N2}  {item.Status,-9}{(item.IsNextDue ? "  <- next due" : "")}".TrimEnd());
    }

    var next = LoanEmiScheduleCalculator.GetNextActionableEmi(loan);
    Console.WriteLine(next == null
        ? "Next actionable EMI: none"
        : $"Next actionable EMI: #{next.InstallmentNumber} on {next.DueDate:yyyy-MM-dd} ({next.Status})");
    Console.WriteLine($"LoanStatusLabel: {device.LoanStatusLabel}");
    Console.WriteLine($"LoanSummaryLabel: {device.LoanSummaryLabel}");
    Console.WriteLine($"LoanAmountLabel: {device.LoanAmountLabel}");
    Console.WriteLine($"LoanEmiLabel: {device.LoanEmiLabel}");
    Console.WriteLine($"LoanNextDueLabel: {device.LoanNextDueLabel}");
    Console.WriteLine($"LoanPaidSummaryLabel: {device.LoanPaidSummaryLabel}");
}

if (hasDevice)
{
    Console.WriteLine($"UnlockCodeLabel: {device.UnlockCodeLabel}");
}

return 0;

// Writes the problem and the usage text to standard error and returns 1, which the top-level code
// then returns as its exit code.
static int Usage(string problem)
{
    Console.Error.WriteLine($"SharedModels: {problem}");
    Console.Error.WriteLine("usage: --first yyyy-MM-dd --count N --amount N [--type Weekly|Monthly|Quarterly] [--paid 1,2] [--product NAME]");
    Console.Error.WriteLine("       --enrollment ID [--imei1 IMEI] [--imei2 IMEI] [--mobile NUMBER]");
    return 1;
}
