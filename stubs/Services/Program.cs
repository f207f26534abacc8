// Starts the stand-in for the product's web service:
//   dotnet run --project stubs/Services -- [newest version] [port]
// then point TVBrowser's ServiceUrl setting at the address it prints.
using TVBrowser.Services;

var newest = args.Length > 0 ? args[0] : "1.0.0";
var port = args.Length > 1 ? int.Parse(args[1]) : 8096;
using var service = new ServiceStandIn(newest, port);
Console.WriteLine($"Serving at {service.Url} (newest version {newest}); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
