/*
 * Checks what the data services post to the tenant's own system at its PrimaryUrl. TenantOn
 * creates a tenant, points its PrimaryUrl at the started remote and returns a role id; Posted
 * parses the body the remote recorded for a path. Verification goes out only when both a token and
 * a tenant id are given. Creating, deleting or placing rows posts their details, and a change
 * still completes once the remote is gone.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using RemoteSystem;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

public class RemoteSystemTests
{
    private static async Task<(IServiceProvider Services, string TenantId, Organisation Root, Guid RoleId)> TenantOn(RemoteSystemStandIn remote)
    {
        var (services, tenantId, root) = await NewTenant();
        var tenants = services.Get<ITenantDataService>();
        var tenant = await tenants.GetTenant(Guid.Parse(tenantId));
        tenant.PrimaryUrl = remote.Url;
        await tenants.UpdateTenant(tenant.TenantId, tenant);
        return (services, tenantId, root, (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId);
    }

    /// <summary>
    /// The null-forgiving operator means a path with nothing recorded fails inside
    /// JsonDocument.Parse.
    /// </summary>
    private static JsonElement Posted(RemoteSystemStandIn remote, string path) => JsonDocument.Parse(remote.Posted(path)!).RootElement;

    [Fact]
    public async Task VerificationIsPostedToTheTenantsSystemOnlyWithAToken()
    {
        using var remote = RemoteSystemStandIn.Start();
        var (services, tenantId, root, roleId) = await TenantOn(remote);
        var users = services.Get<IUserDataService>();

        var user = await users.CreateUser(NewUser(root, roleId), "token", tenantId, true);
        var first = remote.Posted("/api/epadadmin/verification");
        var other = await users.CreateUser(NewUser(root, roleId), "token", tenantId, false);
        // An empty token, and then an empty tenant id, post nothing, so the body still recorded
        // afterwards is the first user's.
        await users.SendVerification(other.UserId, "", tenantId);
        await users.SendVerification(other.UserId, "token", "");

        Assert.Equal(user.Email, Posted(remote, "/api/epadadmin/verification").GetProperty("email").GetString());
        // FetchAsync reads the same path back with the token and gets the body that was posted
        // first.
        Assert.Equal(first, await services.Get<IDataClient>().FetchAsync(remote.Url, "/api/epadadmin/verification", "token"));
        await users.SendVerification(other.UserId, "token", tenantId);
        Assert.Equal(other.UserId, Posted(remote, "/api/epadadmin/verification").GetProperty("userId").GetGuid());
    }

    [Fact]
    public async Task ChangesArePassedOnToTheTenantsSystemAndItsFailureDoesNotStopThem()
    {
        // No using block here, because the remote is disposed part way through to show that a
        // failed post does not stop group creation.
        var remote = RemoteSystemStandIn.Start();
        var (services, tenantId, root, roleId) = await TenantOn(remote);
        var groups = services.Get<IGroupDataService>();
        var newGroup = () => new Group { OrganisationId = root.OrganisationId, Name = Text("Year 1"), StartDate = DateTimeOffset.Now, EndDate = DateTimeOffset.Now.AddDays(1) };

        var group = await groups.CreateGroup(newGroup(), tenantId);
        var child = await services.Get<IOrganisationDataService>().CreateChildOrganisation(root.OrganisationId, new Organisation { Name = Text("School") }, tenantId);
        // Placing a user by role name posts the role name with the user nested beside it.
        var user = await services.Get<IUserDataService>().CreateUserNoHierarchy(NewUser(child, roleId), "", tenantId, false, "Tutor");
        await groups.DeleteGroup(group.GroupId, tenantId);

        Assert.Equal(group.GroupId, Posted(remote, "/api/epadadmin/group").GetProperty("groupId").GetGuid());
        // Creating a child organisation posts both its own id and its parent's.
        Assert.Equal(root.OrganisationId, Posted(remote, "/api/epadadmin/organisation").GetProperty("parentId").GetGuid());
        Assert.Equal(child.OrganisationId, Posted(remote, "/api/epadadmin/organisation").GetProperty("organisationId").GetGuid());
        Assert.Equal("Tutor", Posted(remote, "/api/epadadmin/user").GetProperty("roleName").GetString());
        Assert.Equal(user.UserId, Posted(remote, "/api/epadadmin/user").GetProperty("user").GetProperty("userId").GetGuid());
        Assert.Equal(group.GroupId, Posted(remote, "/api/epadadmin/group/delete").GetProperty("groupId").GetGuid());
        remote.Dispose();
        Assert.Equal("Year 1", (await groups.CreateGroup(newGroup(), tenantId)).Name["en-GB"]);
    }
}
