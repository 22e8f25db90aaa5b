// Stand-in for the backend server: serves the /api/dpc endpoints the app calls, on 127.0.0.1, from a JSON data file.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using EMM.Shared.Models.Backend;
using EMM.Shared.Models.Commands;
using EMM.Shared.Models.Device;
using EMM.Shared.Models.Enrollment;

namespace EMM.Stubs.Backend;

public sealed class BackendServer
{
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _enrollmentsByToken = new();
    private readonly HashSet<string> _enrollmentIds = new();
    private readonly List<DeviceCommandDto> _commands = new();
    private readonly List<string> _reports = new();
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public IReadOnlyList<string> Reports
    {
        get { lock (_gate) return _reports.ToArray(); }
    }

    // dataFile: { "enrollments": [EnrollmentRecordDto as JSON], "commands": [DeviceCommandDto] }; port 0 = any free port.
    public static async Task<BackendServer> StartAsync(string dataFile, int port)
    {
        var server = new BackendServer();
        server.Load(JsonNode.Parse(await File.ReadAllTextAsync(dataFile), new JsonNodeOptions { PropertyNameCaseInsensitive = true }));

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        server.MapRoutes(app);
        await app.StartAsync();

        server._app = app;
        server.BaseUrl = app.Urls.First();
        return server;
    }

    // Queues a command as the backend's dealer screen would: amount, due date and dealer from the enrolment record.
    public DeviceCommandDto QueueCommand(string deviceEnrollmentId, string commandType)
    {
        JsonObject? record;
        lock (_gate)
            record = _enrollmentsByToken.Values.FirstOrDefault(r => (string?)r["deviceEnrollmentId"] == deviceEnrollmentId);

        var emi = LoanEmiScheduleCalculator.GetNextActionableEmi(record?["loanDetails"]?.Deserialize<LoanDetailsDto>(JsonSerializerOptions.Web));
        var command = new DeviceCommandDto
        {
            DeviceEnrollmentId = deviceEnrollmentId,
            CommandType = commandType,
            Title = "EMI Reminder",
            Message = emi is null ? "Please contact your dealer." : $"EMI {emi.InstallmentNumber} is pending.",
            EmiAmount = emi?.Amount ?? 0,
            DueDateText = emi?.DueDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            RetailerName = (string?)record?["retailerName"] ?? "",
            RetailerPhone = (string?)record?["retailerPhone"] ?? ""
        };
        lock (_gate) _commands.Add(command);
        return command;
    }

    public async Task StopAsync()
    {
        if (_app is null)
            return;

        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    private void Load(JsonNode? data)
    {
        foreach (var node in data?["enrollments"]?.AsArray() ?? new JsonArray())
        {
            if (node is not JsonObject record)
                continue;

            _enrollmentsByToken[(string?)record["enrollmentToken"] ?? ""] = record;
            _enrollmentIds.Add((string?)record["deviceEnrollmentId"] ?? "");
        }

        _commands.AddRange(data?["commands"]?.Deserialize<List<DeviceCommandDto>>(JsonSerializerOptions.Web) ?? new());
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapGet("/api/dpc/enrollment/{token}", (string token) =>
        {
            lock (_gate)
                return _enrollmentsByToken.TryGetValue(token, out var record) ? Results.Text(record.ToJsonString(), "application/json") : Results.NotFound();
        });

        app.MapGet("/api/dpc/commands/{deviceEnrollmentId}/pending", (string deviceEnrollmentId) =>
        {
            lock (_gate)
            {
                if (!_enrollmentIds.Contains(deviceEnrollmentId))
                    return Results.NotFound();

                return Results.Ok(_commands.Where(c => !c.IsExecuted && c.DeviceEnrollmentId == deviceEnrollmentId).ToList());
            }
        });

        app.MapPost("/api/dpc/commands/result", (CommandResultRequest r) =>
        {
            DeviceCommandDto? command;
            lock (_gate)
            {
                command = _commands.FirstOrDefault(c => c.CommandId == r.CommandId && c.DeviceEnrollmentId == r.DeviceEnrollmentId);
                if (command is not null)
                    command.IsExecuted = true;
            }

            var result = Report(r.DeviceEnrollmentId, $"command-result {r.DeviceEnrollmentId} {r.CommandId} {r.CommandType} success={r.Success} message={r.Message}");
            return command is null ? Results.NotFound() : result;
        });

        app.MapPost("/api/dpc/heartbeat", (DeviceHeartbeatRequest r) =>
            Report(r.DeviceEnrollmentId, $"heartbeat {r.DeviceEnrollmentId} owner={r.IsDeviceOwner} admin={r.IsAdminActive} device={r.Manufacturer} {r.Model} android={r.AndroidVersion}"));

        app.MapPost("/api/dpc/register", (RegisterDeviceRequest r) =>
            Report(r.DeviceEnrollmentId, $"register {r.DeviceEnrollmentId} customer={r.CustomerName} mobile={r.MobileNumber} loan={r.LoanId}"));

        app.MapPost("/api/dpc/push-token", (RegisterPushTokenRequest r) =>
            Report(r.DeviceEnrollmentId, $"push-token {r.DeviceEnrollmentId} {r.PushProvider} token={r.RegistrationToken}"));

        app.MapPost("/api/dpc/sim-state", (SimStateReportRequest r) =>
            Report(r.DeviceEnrollmentId, $"sim-state {r.DeviceEnrollmentId} phone={r.PhoneNumber} carrier={r.CarrierName} slot={r.SlotIndex} sim={r.SimSerialHash}"));

        app.MapPost("/api/dpc/payment-reported", (PaymentReportedRequest r) =>
            Report(r.DeviceEnrollmentId, $"payment-reported {r.DeviceEnrollmentId} source={r.Source}"));

        app.MapPost("/api/dpc/protection-state", (ProtectionStateReportRequest r) =>
            Report(r.DeviceEnrollmentId, $"protection-state {r.DeviceEnrollmentId} locked={r.IsLocked} source={r.Source} reason={r.Reason}"));
    }

    // Every report is kept and printed; a report for an enrolment the backend doesn't know gets 404.
    private IResult Report(string deviceEnrollmentId, string text)
    {
        var line = "[backend] " + text;
        bool known;
        lock (_gate)
        {
            _reports.Add(line);
            known = _enrollmentIds.Contains(deviceEnrollmentId);
        }

        Console.WriteLine(line);
        return known ? Results.Ok() : Results.NotFound();
    }

    // Leaves Ctrl+C and SIGTERM to the hosting process (the console lifetime would swallow them).
    private sealed class EmbeddedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
