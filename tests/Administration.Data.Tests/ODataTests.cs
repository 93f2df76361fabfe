/*
 * Runs the web host in memory with WebApplicationFactory and reads its OData endpoints as JSON.
 * HostFor points the connection strings at the test database, maps the shortcode second and the
 * host second.localhost to a second database, fixes the request context to one tenant and the
 * hierarchy /, and collects log messages in a queue. The tests check default ordering, projection
 * and counts of the listings, search and expansion, the database chosen per request, and that SQL
 * Server PRINT output reaches the log.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

public class ODataTests
{
    private static (WebApplicationFactory<Program> Host, ConcurrentQueue<string> Log) HostFor(string tenantId)
    {
        var log = new ConcurrentQueue<string>();
        // The dynamic connection string and the tenant settings both default to the main database;
        // the two keys for second match the shortcode lookup and the referer host lookup of
        // TenantApplicationSettingsProvider.
        var host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("DynamicConnectionString:DefaultConnectionString", ConnectionString())
            .UseSetting("TenantApplicationSettings:DefaultConnectionString", ConnectionString())
            .UseSetting("TenantApplicationSettings:ConnectionStrings:second", ConnectionString("second"))
            .UseSetting("TenantApplicationSettings:ConnectionStrings:second.localhost", ConnectionString("second"))
            .UseSetting("RequestContext:TenantId", tenantId)
            .UseSetting("RequestContext:OrganisationHierarchy", "/")
            .ConfigureServices(s => s.AddLogging(l => l.AddProvider(new QueueLoggerProvider(log)))));
        return (host, log);
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    [Fact]
    public async Task ListingsApplyTheirDefaultsUnlessTheRequestSaysOtherwiseAndSearch()
    {
        var (services, tenantId, root) = await NewTenant();
        var roleId = (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId;
        var created = new List<User>();
        // Zoe Adams is created before Ann Brown, so ordering by LastName and ordering by FirstName
        // give opposite sequences.
        foreach (var (first, last) in new[] { ("Zoe", "Adams"), ("Ann", "Brown") })
        {
            created.Add(await services.Get<IUserDataService>().CreateUser(NewUser(root, roleId, first, last), "", tenantId, false));
        }
        var newGroup = (string name, List<User>? members) => services.Get<IGroupDataService>().CreateGroup(new Group
            { OrganisationId = root.OrganisationId, Name = Text(name), StartDate = DateTimeOffset.Now, EndDate = DateTimeOffset.Now.AddDays(1), Users = members }, tenantId);
        // Year 1 gets Zoe as its only member and Year 2 gets none, which the expanded group
        // listing shows as an empty Users array.
        await newGroup("Year 1", [created[0]]);
        await newGroup("Year 2", null);
        var (host, _) = HostFor(tenantId);
        using var client = host.CreateClient();

        var users = await Get(client, "/odata/Users");
        var found = await Get(client, "/odata/Users?$search=Ann");
        // Worked through: Zoe matches the first term; Ann Brown matches Brown but also Ann, so the
        // NOT removes her and only Zoe is left.
        var combined = await Get(client, "/odata/Users?$search=Zoe OR (Brown AND NOT Ann)");
        var chosen = await Get(client, "/odata/Users?$select=FirstName&$orderby=FirstName");
        var organisations = await Get(client, "/odata/Organisations");
        var groups = await Get(client, "/odata/Groups?$select=Name&$expand=Users&$orderby=Name");
        var withGroups = await Get(client, "/odata/Users?$select=Email&$expand=Groups($expand=Group($select=Name))&$orderby=LastName");

        // With no query options the listing still includes @odata.count, sorts by LastName and
        // leaves Reference out.
        Assert.Equal(2, users.GetProperty("@odata.count").GetInt32());
        Assert.Equal(["Adams", "Brown"], users.GetProperty("value").EnumerateArray().Select(u => u.GetProperty("LastName").GetString()));
        Assert.False(users.GetProperty("value")[0].TryGetProperty("Reference", out _));
        Assert.Equal("Ann", Assert.Single(found.GetProperty("value").EnumerateArray()).GetProperty("FirstName").GetString());
        Assert.Equal("Zoe", Assert.Single(combined.GetProperty("value").EnumerateArray()).GetProperty("FirstName").GetString());
        Assert.Equal(["Ann", "Zoe"], chosen.GetProperty("value").EnumerateArray().Select(u => u.GetProperty("FirstName").GetString()));
        Assert.False(chosen.GetProperty("value")[0].TryGetProperty("LastName", out _));
        // UserCount on the root organisation counts both users.
        Assert.Equal(2, organisations.GetProperty("value")[0].GetProperty("UserCount").GetInt32());
        Assert.Equal(created[0].UserId, Assert.Single(groups.GetProperty("value")[0].GetProperty("Users").EnumerateArray()).GetProperty("UserId").GetGuid());
        Assert.Empty(groups.GetProperty("value")[1].GetProperty("Users").EnumerateArray());
        Assert.Equal("Year 1", Assert.Single(withGroups.GetProperty("value")[0].GetProperty("Groups").EnumerateArray()).GetProperty("Group").GetProperty("Name").GetString());
    }

    [Fact]
    public async Task ShortcodeOrRefererPicksTheDatabaseSetForIt()
    {
        var (_, tenantId, _) = await NewTenant();
        var (host, _) = HostFor(tenantId);
        using var client = host.CreateClient();
        var request = (string header, string value) =>
        {
            var message = new HttpRequestMessage(HttpMethod.Get, "/odata/Organisations");
            message.Headers.Add(header, value);
            return message;
        };

        // Without headers the default database holds the new tenant's root organisation; the
        // second database, chosen by shortcode or by the referer's host, has none for this tenant.
        var byDefault = await Get(client, "/odata/Organisations");
        var byShortcode = JsonDocument.Parse(await (await client.SendAsync(request("shortcode", "second"))).Content.ReadAsStringAsync()).RootElement;
        var byReferer = JsonDocument.Parse(await (await client.SendAsync(request("referer", "http://second.localhost/app"))).Content.ReadAsStringAsync()).RootElement;

        Assert.Equal(1, byDefault.GetProperty("@odata.count").GetInt32());
        Assert.Equal(0, byShortcode.GetProperty("@odata.count").GetInt32());
        Assert.Equal(0, byReferer.GetProperty("@odata.count").GetInt32());
    }

    [Fact]
    public async Task PrintOnAListingContextReachesTheLog()
    {
        var (_, tenantId, _) = await NewTenant();
        var (host, log) = HostFor(tenantId);
        using var scope = host.Services.CreateScope();

        // PRINT sends an informational message rather than a result set; the assert shows the
        // listing context hands it to the logger.
        await scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>().Database.ExecuteSqlRawAsync("PRINT 'listing context says hello'");

        Assert.Contains("listing context says hello", log);
    }

    /// <summary>
    /// Serves as both provider and logger: every category gets this same instance, every level is
    /// enabled, and each message is formatted and queued; the concurrent queue takes writes from
    /// any thread.
    /// </summary>
    private sealed class QueueLoggerProvider(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => log.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
