// Stand-in for Azure's managed-identity sign-in: the token endpoint that DefaultAzureCredential
// reads through IDENTITY_ENDPOINT=http://127.0.0.1:<port>/msi/token and IDENTITY_HEADER.
// Each GET gets an unsigned JWT for the requested resource, as Azurite's --oauth basic checks it.
// dotnet run --project stubs/ManagedIdentity -- --port 10090
using System.Buffers.Text;
using System.Net;
using System.Text.Json;

var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 10090;
var tenant = Guid.NewGuid();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/msi/");
listener.Start();
Console.WriteLine($"Managed identity stand-in on http://127.0.0.1:{port}/msi/token");

string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

while (true)
{
    var context = await listener.GetContextAsync();
    var resource = context.Request.QueryString["resource"] ?? "https://storage.azure.com";
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var expires = now + 3600;
    var claims = new { aud = resource, iss = $"https://sts.windows.net/{tenant}/", iat = now, nbf = now, exp = expires, tid = tenant, oid = tenant, sub = tenant };
    var token = Part(new { alg = "none", typ = "JWT" }) + "." + Part(claims) + ".";
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl}: token for {resource}");
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new
    {
        access_token = token,
        expires_on = expires.ToString(),
        resource,
        token_type = "Bearer",
    }));
    context.Response.Close();
}
