/*
 * Supplies shared test fixtures: one SQL Server process, started lazily on first use, and service
 * providers whose in-memory configuration points the data library at it. Each Joined call builds a
 * fresh provider and request scope, so scoped services are never shared between calls. NewTenant
 * first creates a tenant through a provider with an empty tenant id, then joins again bound to
 * that tenant. NewUser and Text build model values with an "en-GB" translation.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Administration.Data.Tests;

/// <summary>
/// The SQL Server stand-in, started once on a free loopback port, and the library's services
/// joined as the example host joins them, for one database and one request context.
/// </summary>
public static class Stand
{
    /// <summary>
    /// Lazy delays starting the server until the first connection string is asked for, and its
    /// default thread-safe mode starts it once even when tests run in parallel.
    /// </summary>
    private static readonly Lazy<StandIn.SqlServer.SqlServerStandIn> Server = new(() => StandIn.SqlServer.SqlServerStandIn.Start());

    public const string Database = "tests";

    public static string ConnectionString(string database = Database) => Server.Value.ConnectionString(database);

    /// <summary>
    /// The caller's settings are added as a later source, so a key given in both places takes the
    /// caller's value.
    /// </summary>
    public static IServiceProvider Joined(string tenantId = "", string hierarchy = "/", Dictionary<string, string?>? settings = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DynamicConnectionString:DefaultConnectionString"] = ConnectionString(),
            ["TenantApplicationSettings:DefaultConnectionString"] = ConnectionString(),
            ["RequestContext:TenantId"] = tenantId,
            ["RequestContext:OrganisationHierarchy"] = hierarchy,
        }).AddInMemoryCollection(settings ?? []).Build();
        // The created scope is never disposed, so its scoped services live as long as the caller
        // keeps the returned provider.
        return new ServiceCollection().AddLogging().AddAdministrationData(configuration).BuildServiceProvider().CreateScope().ServiceProvider;
    }

    public static T Get<T>(this IServiceProvider services) where T : notnull => services.GetRequiredService<T>();

    /// <summary>
    /// A new tenant, its root organisation, and the services of a request in that tenant.
    /// </summary>
    public static async Task<(IServiceProvider Services, string TenantId, Organisation Root)> NewTenant(Dictionary<string, string?>? settings = null)
    {
        var tenantId = (await Joined().Get<ITenantDataService>().CreateTenantAsync("Tenant " + Guid.NewGuid(), "test")).ToString();
        var services = Joined(tenantId, "/", settings);
        // Single throws unless the new tenant, seen from hierarchy "/", holds exactly one
        // organisation, which is taken as the root.
        return (services, tenantId, (await services.Get<IOrganisationDataService>().GetOrganisations()).Single());
    }

    public static User NewUser(Organisation organisation, Guid roleId, string firstName = "Ann", string lastName = "Lee") => new()
    {
        OrganisationId = organisation.OrganisationId,
        RoleId = roleId,
        FirstName = new TranslatedProperty { ["en-GB"] = firstName },
        LastName = new TranslatedProperty { ["en-GB"] = lastName },
        Email = Guid.NewGuid() + "@example.com",
        ExternalIdentifier = Guid.NewGuid().ToString()
    };

    public static TranslatedProperty Text(string text) => new() { ["en-GB"] = text };
}
