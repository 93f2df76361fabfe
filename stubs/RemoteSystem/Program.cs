// Runs the stand-in for a tenant's own system: dotnet run --project stubs/RemoteSystem -- --port 5080
using RemoteSystem;

var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5080;
using var system = RemoteSystemStandIn.Start(port);
Console.WriteLine($"Tenant system stand-in listening on {system.Url}");
await Task.Delay(Timeout.Infinite);
