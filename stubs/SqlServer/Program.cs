// Stand-in for SQL Server: console entry point, `dotnet run -- --port 14330` serves until killed.
var i = Array.IndexOf(args, "--port");
using var server = StandIn.SqlServer.SqlServerStandIn.Start(i >= 0 ? int.Parse(args[i + 1]) : 14330);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
