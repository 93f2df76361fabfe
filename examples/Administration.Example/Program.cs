// The example host: wires every class of Administration.Data the way an ASP.NET Core back end
// would, and serves the OData listings of users, groups and organisations.
using System.Text.Json;
using Administration.Converters;
using Administration.Data.Contracts;
using Administration.Data.EFCore;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure.Listing;
using Administration.Data.OData;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Query.Expressions;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.OData.ModelBuilder;
using Synemex.Security.B2C.Contracts;
using Synemex.Security.Core;

var builder = WebApplication.CreateBuilder(args);
// Registers the whole data layer through the extension method below; like every registration, it
// must come before builder.Build(), after which the service collection can no longer change.
builder.Services.AddAdministrationData(builder.Configuration);

var model = new ODataConventionModelBuilder();
// Every listing key includes Language, so one user can appear once per language within a tenant
// without two rows sharing a key.
model.EntitySet<ListUser>("Users").EntityType.HasKey(x => new { x.TenantId, x.UserId, x.Language });
model.EntitySet<ListGroup>("Groups").EntityType.HasKey(x => new { x.TenantId, x.GroupId, x.Language });
model.EntitySet<ListOrganisation>("Organisations").EntityType.HasKey(x => new { x.TenantId, x.OrganisationId, x.Language });
// ListUserGroups gets a key but no entity set, so it is reached only by navigation, such as
// ListGroup.Users.
model.EntityType<ListUserGroups>().HasKey(x => new { x.TenantId, x.UserId, x.GroupId, x.Language });
// DerivesFromNothing drops any base type from the EDM entity, so each custom-property type keeps
// just its own key, which holds one entry per property and language.
model.EntityType<SimpleUserCustomProperty>().DerivesFromNothing().HasKey(x => new { x.TenantId, x.UserId, x.Language, x.PropertyName });
model.EntityType<SimpleGroupCustomProperty>().DerivesFromNothing().HasKey(x => new { x.TenantId, x.GroupId, x.Language, x.PropertyName });
model.EntityType<SimpleOrganisationCustomProperty>().DerivesFromNothing().HasKey(x => new { x.TenantId, x.OrganisationId, x.Language, x.PropertyName });
// Turns on $select, $filter, $orderby, $expand and $count, and a $top above 100 fails validation.
// The routes sit under the odata prefix, for example odata/Users, and UserSearchBinder, registered
// in that route's own container, binds $search on them.
builder.Services.AddControllers().AddOData(o => o.Select().Filter().OrderBy().Expand().Count().SetMaxTop(100)
    .AddRouteComponents("odata", model.GetEdmModel(), s => s.AddSingleton<ISearchBinder, UserSearchBinder>()));

var app = builder.Build();
app.MapControllers();
app.Run();

public static class AdministrationDataRegistration
{
    public static IServiceCollection AddAdministrationData(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.Configure<DynamicConnectionStringOptions>(configuration.GetSection("DynamicConnectionString"));
        services.Configure<TenantApplicationSettingsOptions>(configuration.GetSection("TenantApplicationSettings"));
        services.Configure<AzureStorageConnectionDetails>(configuration.GetSection("AzureStorage"));
        // Web defaults give camelCase names and case-insensitive reading; this one instance is
        // shared by every service that takes JsonSerializerOptions, so its converter applies to
        // the organisation JSON sent to procedures and to the bodies sent to a tenant's system.
        services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new NullableDateTimeOffsetConverter() } });
        // Read once from configuration and shared by every request as a singleton; a missing
        // section gives a default RequestContext rather than null.
        services.AddSingleton<IRequestContext>(_ => configuration.GetSection("RequestContext").Get<RequestContext>() ?? new RequestContext());
        services.AddSingleton<ITenantApplicationSettingsProvider, TenantApplicationSettingsProvider>();
        services.AddScoped<IDynamicConnectionStringProvider, DynamicConnectionStringProvider>();

        // Services that ask for IConnectionProvider get RLSConnectionProvider, while the other two
        // providers are registered by class, so only code that names them gets them.
        services.AddScoped<IConnectionProvider, RLSConnectionProvider>();
        services.AddScoped<NoHierachyRLSConnectionProvider>();
        services.AddScoped<AdminRLSConnectionProvider>();
        // ActivatorUtilities builds TenantDataService with AdminRLSConnectionProvider as an
        // explicit argument for a constructor parameter it fits, and takes the rest from the
        // container.
        services.AddScoped<ITenantDataService>(sp => ActivatorUtilities.CreateInstance<TenantDataService>(sp, (IConnectionProvider)sp.GetRequiredService<AdminRLSConnectionProvider>()));
        services.AddScoped<IUserDataService, UserDataService>();
        services.AddScoped<IGroupDataService, GroupDataService>();
        services.AddScoped<IGroupTypeDataService, GroupTypeDataService>();
        services.AddScoped<IOrganisationDataService, OrganisationDataService>();
        services.AddScoped<IRoleDataService, RoleDataService>();
        services.AddScoped<ITerminologyDataService, TerminologyDataService>();
        services.AddScoped<ICustomPropertyService, CustomPropertyService>();
        services.AddScoped<IImportExportService, ImportExportService>();
        services.AddScoped<IMyprogressUserDataService, MyprogressUserDataService>();
        services.AddHttpClient<IDataClient, MyprogressClient>();
        services.AddSingleton<IAzureStorageService, AzureStorageService>();

        // The pooled factory builds the context options once from the root provider, so the
        // interceptors it adds are singletons shared by every pooled context.
        services.AddSingleton<RLSInterceptor>();
        services.AddSingleton<MessagesInterceptor>();
        // UseSqlServer() gets no connection string, so one has to be set on the context or its
        // connection before it opens.
        services.AddPooledDbContextFactory<EFCoreODataProvider>((sp, o) => o.UseSqlServer()
            .AddInterceptors(sp.GetRequiredService<RLSInterceptor>(), sp.GetRequiredService<MessagesInterceptor>()));
        services.AddScoped<EFCoreODataProviderScopedFactory>();
        // The context is scoped and made by the scoped factory, so each request gets its own
        // pooled instance, which goes back to the pool when the scope is disposed.
        services.AddScoped(sp => sp.GetRequiredService<EFCoreODataProviderScopedFactory>().CreateDbContext());
        return services;
    }
}

public class UsersController(EFCoreODataProvider db) : ODataController
{
    /// <summary>
    /// The query is returned unexecuted so that OData options compose onto the database query;
    /// AsNoTracking skips change tracking because listing rows are only read.
    /// </summary>
    [DefaultEnableQuery("UserId,FirstName,LastName,Email,OrganisationName", "LastName,FirstName", "CustomProperties", "Language eq 'en-GB'")]
    public IQueryable<ListUser> Get() => db.Users.AsNoTracking();
}

public class GroupsController(EFCoreODataProvider db) : ODataController
{
    [DefaultEnableQuery("GroupId,Name,Reference,StartDate,EndDate", "Name", "CustomProperties", "Language eq 'en-GB'")]
    public IQueryable<ListGroup> Get() => db.Groups.AsNoTracking();
}

public class OrganisationsController(EFCoreODataProvider db) : ODataController
{
    [DefaultEnableQuery("OrganisationId,Name,Reference,UserCount,GroupCount", "Name", "CustomProperties", "Language eq 'en-GB'")]
    public IQueryable<ListOrganisation> Get() => db.Organisations.AsNoTracking();
}

public partial class Program;
