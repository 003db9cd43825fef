// Stand-in for the remote calendar services: serves a data file until stopped.
// Usage: CalendarServer <data file> [url]
using System.Runtime.InteropServices;
using CalendarServer;

await using var server = await CalendarService.StartAsync(CalendarData.Load(args[0]), args.Length > 1 ? args[1] : "http://127.0.0.1:5123");
Console.WriteLine($"serving {args[0]} at {server.Address}; Ctrl+C or SIGTERM stops");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; stopped.TrySetResult(); });
await stopped.Task;
