// Stand-in for a tenant's own system (Tenant.PrimaryUrl), which MyprogressClient calls:
// keeps what is posted to each path, prints a line per request, answers a POST with 200
// and a GET with what was last posted to that path (404 if nothing was).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteSystem;

public sealed class RemoteSystemStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _posted = new();

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    private RemoteSystemStandIn(int port)
    {
        Port = port;
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free one.</summary>
    public static RemoteSystemStandIn Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new RemoteSystemStandIn(port);
    }

    /// <summary>The body last posted to the path, or null.</summary>
    public string? Posted(string path) => _posted.GetValueOrDefault(Normalise(path));

    private static string Normalise(string path) => path.Split('?')[0];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            var response = context.Response;
            var path = Normalise(request.RawUrl ?? "/");
            var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            Console.WriteLine($"{request.HttpMethod} {path} {body}");
            if (request.HttpMethod == "GET")
            {
                if (_posted.TryGetValue(path, out var last))
                {
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(last));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            else
            {
                _posted[path] = body;
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
