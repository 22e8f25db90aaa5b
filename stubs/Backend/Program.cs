// Runs the backend stand-in from the command line: dotnet run --project stubs/Backend -- <dataFile> <port>
using System.Runtime.InteropServices;
using EMM.Stubs.Backend;

var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var port = args.Length > 1 ? int.Parse(args[1]) : 0;

var server = await BackendServer.StartAsync(dataFile, port);
Console.WriteLine($"[backend] listening on {server.BaseUrl} (data: {dataFile}); Ctrl+C or SIGTERM stops it");

var stopped = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stopped.Task;
await server.StopAsync();

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}
