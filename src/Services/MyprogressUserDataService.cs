/*
 * Sends new groups, organisations and users, and group deletions, to a tenant's own system. Each
 * public method writes the given ids onto the model it receives and hands a path and body to
 * SendAsync. SendAsync looks up the tenant by id, serialises the body with the shared
 * JsonSerializerOptions, and passes it to IDataClient with the tenant's PrimaryUrl and the path
 * under ApiUrl. If no tenant is found or it has no PrimaryUrl, nothing is sent and no error is
 * raised.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Extensions.Logging;
using Synemex.Security.Core;

namespace Administration.Data.Services;

/// <summary>
/// Passes each change on to the tenant's own system, at the tenant's PrimaryUrl.
/// </summary>
public class MyprogressUserDataService : IMyprogressUserDataService
{
    private const string ApiUrl = "/api/epadadmin/";
    private readonly IDataClient _dataClient;
    private readonly ITenantDataService _tenantDataService;
    private readonly IRequestContext _context;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;

    public MyprogressUserDataService(IDataClient dataClient, ITenantDataService tenantDataService, IRequestContext requestContext, JsonSerializerOptions jsonSerializerOptions, ILogger<MyprogressUserDataService> logger)
    {
        _dataClient = dataClient;
        _tenantDataService = tenantDataService;
        _context = requestContext;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = logger;
    }

    public async Task CreateGroup(Guid groupId, Guid organisationId, Group group, string tenantId)
    {
        group.GroupId = groupId;
        group.OrganisationId = organisationId;
        await SendAsync(tenantId, "group", group);
    }

    public async Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId)
    {
        model.OrganisationId = organisationId;
        model.ParentId = parentId;
        await SendAsync(tenantId, "organisation", model);
    }

    /// <summary>
    /// Takes the tenant from the request context rather than from a parameter, and wraps the user
    /// with its sign-in details in one object whose JSON names are user, userName, email, password
    /// and roleName.
    /// </summary>
    public async Task CreateUser(User user, Guid userId, Guid organisationId, string userName, string email, string password, string roleName)
    {
        user.UserId = userId;
        user.OrganisationId = organisationId;
        await SendAsync(_context.TenantId, "user", new { user, userName, email, password, roleName });
    }

    public async Task DeleteOrganisationGroup(Guid id, string tenantId)
    {
        await SendAsync(tenantId, "group/delete", new { groupId = id });
    }

    private async Task SendAsync(string tenantId, string path, object body)
    {
        // new Guid throws FormatException for a tenantId that is not a GUID, before any lookup or
        // send.
        var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
        if (!string.IsNullOrEmpty(tenant?.PrimaryUrl))
        {
            await _dataClient.SendAsync(tenant.PrimaryUrl, ApiUrl + path, "", JsonSerializer.Serialize(body, _jsonSerializerOptions));
        }
    }
}
