/*
 * Exercises the data services against a database, each test starting from its own tenant made by
 * NewTenant and resolving services through the returned provider's Get. Users, groups,
 * organisations, tenants, terminology and custom properties are created, changed, read back and
 * deleted. The asserts pin down how lookups behave on unknown, deleted or foreign rows. The last
 * test checks row limits: services for another tenant, or for one branch of the hierarchy built
 * with Joined, see fewer rows, while the non-hierarchy and admin connection providers lift those
 * limits one after the other.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

public class DataTests
{
    [Fact]
    public async Task UsersAreCreatedReadUpdatedAndDeleted()
    {
        // A fresh tenant per test keeps counts asserted here, such as the roles or organisations,
        // free of rows that other tests create.
        var (services, tenantId, root) = await NewTenant();
        var users = services.Get<IUserDataService>();
        var roleId = (await services.Get<IRoleDataService>().GetRoles(root.OrganisationId)).First().RoleId;

        // CreateUser takes the user, a token, the tenant id and a flag; the verification those
        // drive is covered in RemoteSystemTests, so here they stay empty and false.
        var user = await users.CreateUser(NewUser(root, roleId), "", tenantId, false);
        // CreateUserNoHierarchy takes the role by name rather than by id; this user is deleted
        // further down to check that GetUserById then returns null.
        var other = await users.CreateUserNoHierarchy(NewUser(root, roleId, "Bob"), "", tenantId, false, "Tutor");
        // The bulk call returns the created users, whose order is not relied on, so their first
        // names are sorted before they are compared.
        var bulk = await users.CreateUserBulk([NewUser(root, roleId, "Cy"), NewUser(root, roleId, "Di")]);
        // UpdateUser takes the whole user, so the change is made on the instance CreateUser
        // returned and sent back with its id.
        user.LastName["en-GB"] = "Smith";
        var updated = await users.UpdateUser(user.UserId, user);
        await users.DeleteUser(other.UserId);

        Assert.Equal("Ann", user.FirstName["en-GB"]);
        Assert.Equal(roleId, user.RoleId);
        Assert.Equal(["Cy", "Di"], bulk.Select(u => u.FirstName["en-GB"]).Order());
        Assert.Equal("Smith", updated.LastName["en-GB"]);
        // Reading back without the hierarchy filter still gives the first name set at creation,
        // since only the last name was changed.
        Assert.Equal("Ann", (await users.GetUserByIdNonHierarchy(user.UserId)).FirstName["en-GB"]);
        // A deleted user reads back as null rather than throwing.
        Assert.Null(await users.GetUserById(other.UserId));
    }

    [Fact]
    public async Task UsersAreFoundByEmailIdsSearchPropertiesAndWrittenToAStream()
    {
        var (services, tenantId, root) = await NewTenant();
        var users = services.Get<IUserDataService>();
        var roleId = (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId;
        var ann = await users.CreateUser(NewUser(root, roleId), "", tenantId, false);
        var bob = await users.CreateUser(NewUser(root, roleId, "Bob", "Ray"), "", tenantId, false);
        using var stream = new MemoryStream();
        // The user is written as a JSON object with a camel-case email property, checked at the
        // end; ToArray copies the whole MemoryStream whatever its position, so no rewind is
        // needed.
        await users.GetUserByIdToStream(bob.UserId, stream);

        Assert.Equal(ann.UserId, (await users.GetUserByEmail(ann.Email)).UserId);
        // Ids with no user are skipped: three ids, one of them random, give two users.
        Assert.Equal(2, (await users.GetUsersByIds([ann.UserId, bob.UserId, Guid.NewGuid()])).Count);
        // GetUserBySearchProperties takes email, external identifier, first name and last name in
        // that order; each call fills one way of finding the user and leaves the others empty.
        Assert.Equal(ann.UserId, (await users.GetUserBySearchProperties(ann.Email, "", "", "")).UserId);
        Assert.Equal(bob.UserId, (await users.GetUserBySearchProperties("", bob.ExternalIdentifier!, "", "")).UserId);
        Assert.Equal(bob.UserId, (await users.GetUserBySearchProperties("", "", "Bob", "Ray")).UserId);
        // First and last name must both match: the right first name with a wrong last name gives
        // null.
        Assert.Null(await users.GetUserBySearchProperties("", "", "Bob", "Lee"));
        Assert.True(await users.EmailExists(ann.Email));
        Assert.False(await users.EmailExists("nobody@example.com"));
        Assert.Equal(bob.Email, JsonDocument.Parse(stream.ToArray()).RootElement.GetProperty("email").GetString());
    }

    [Fact]
    public async Task GroupsAreCreatedReadUpdatedAndDeleted()
    {
        var (services, tenantId, root) = await NewTenant();
        var groups = services.Get<IGroupDataService>();
        var roleId = (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId;
        var user = await services.Get<IUserDataService>().CreateUser(NewUser(root, roleId), "", tenantId, false);
        // One random value serves as both reference and system id, so the system-id lookup and the
        // reference check below both find this group.
        var reference = "G-" + Guid.NewGuid();
        // The group type is taken from the root organisation's own types, and the one user made
        // above is its only member.
        var group = await groups.CreateGroup(new Group
        {
            OrganisationId = root.OrganisationId,
            GroupTypeId = (await services.Get<IGroupTypeDataService>().GetGroupTypes(root.OrganisationId)).First().GroupTypeId,
            Name = Text("Year 1"),
            Reference = reference,
            SystemId = reference,
            StartDate = new DateTimeOffset(2026, 9, 1, 0, 0, 0, TimeSpan.Zero),
            EndDate = DateTimeOffset.MaxValue,
            Users = [user]
        }, tenantId);

        group.Name["en-GB"] = "Year 2";
        var updated = await groups.UpdateGroup(group.GroupId, group);

        // These asserts read the object CreateGroup returned: it carries its member and the start
        // date as given, and EndDate comes back as default rather than the DateTimeOffset.MaxValue
        // that was sent.
        Assert.Equal(user.UserId, Assert.Single(group.Users!).UserId);
        Assert.Equal(new DateTimeOffset(2026, 9, 1, 0, 0, 0, TimeSpan.Zero), group.StartDate);
        Assert.Equal(default, group.EndDate);
        Assert.Equal("Year 2", updated.Name["en-GB"]);
        // GetGroupBySystemIdAsync returns only the group id, not the group.
        Assert.Equal(group.GroupId, await groups.GetGroupBySystemIdAsync(reference));
        Assert.True(await groups.ReferenceExists(reference));
        // Deleting the group frees its reference: ReferenceExists turns false and GetGroupById
        // returns null.
        await groups.DeleteGroup(group.GroupId, tenantId);
        Assert.False(await groups.ReferenceExists(reference));
        Assert.Null(await groups.GetGroupById(group.GroupId));
    }

    [Fact]
    public async Task GroupTypesAndRolesAreThoseOfTheTenant()
    {
        var (services, _, root) = await NewTenant();
        var groupTypes = services.Get<IGroupTypeDataService>();
        var roles = services.Get<IRoleDataService>();

        // A new tenant's root has exactly the two group types Cohort and Group, and
        // GetAllGroupTypes counts the same two.
        Assert.Equal(["Cohort", "Group"], (await groupTypes.GetGroupTypes(root.OrganisationId)).Select(t => t.Name["en-GB"]).Order());
        Assert.Equal(2, (await groupTypes.GetAllGroupTypes()).Count);
        // An unknown organisation id gives an empty list, not null or an error, for group types
        // and for roles alike.
        Assert.Empty(await groupTypes.GetGroupTypes(Guid.NewGuid()));
        Assert.Equal(8, (await roles.GetAllRoles()).Count);
        Assert.Contains((await roles.GetRoles(root.OrganisationId)), r => r.Name["en-GB"] == "Tutor");
        Assert.Empty(await roles.GetRoles(Guid.NewGuid()));
    }

    [Fact]
    public async Task OrganisationsAreCreatedUnderAParentFoundUpdatedAndDeleted()
    {
        var (services, tenantId, root) = await NewTenant();
        var organisations = services.Get<IOrganisationDataService>();
        var reference = "O-" + Guid.NewGuid();
        // CreateChildOrganisation takes the parent id first; the child comes back with ParentId
        // set to the root and with the hierarchy path asserted below.
        var child = await organisations.CreateChildOrganisation(root.OrganisationId,
            new Organisation { Name = Text("School"), Reference = reference, SystemId = reference }, tenantId);
        var roleId = (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId;
        // A user placed in the child lets the user-to-organisation lookups further down be
        // checked.
        var user = await services.Get<IUserDataService>().CreateUser(NewUser(child, roleId), "", tenantId, false);

        child.Name["en-GB"] = "College";
        // The async and the sync update both return the updated organisation; each changes one
        // field on the same instance.
        Assert.Equal("College", (await organisations.UpdateOrganisationAsync(child.OrganisationId, child)).Name["en-GB"]);
        child.ShortName = "COL";
        Assert.Equal("COL", organisations.UpdateOrganisation(child.OrganisationId, child).ShortName);

        // This is the path the first child under a new tenant's root receives;
        // RowsAreLimitedToTheTenantAndHierarchyUnlessLifted passes such a path to Joined to narrow
        // what services see.
        Assert.Equal("/1/", child.OrganisationHierarchy);
        Assert.Equal(root.OrganisationId, child.ParentId);
        // Two organisations: the root from NewTenant and this child.
        Assert.Equal(2, (await organisations.GetOrganisations()).Count);
        Assert.Equal(reference, organisations.GetOrganisationById(child.OrganisationId)!.Reference);
        Assert.Equal(child.OrganisationId, (await organisations.GetOrganisationByReferenceAsync(reference))!.OrganisationId);
        Assert.Equal(child.OrganisationId, await organisations.GetOrganisationBySystemIdAsync(reference));
        // An unknown system id gives null rather than throwing.
        Assert.Null(await organisations.GetOrganisationBySystemIdAsync("unknown"));
        Assert.Equal(child.OrganisationId, (await organisations.GetOrganisationByUserId(user.UserId)).OrganisationId);
        Assert.Equal(child.OrganisationId, await organisations.GetOrganisationIdByUserId(user.UserId));
        Assert.True(await organisations.ReferenceExists(reference));
        Assert.True(await organisations.OrganisationExists(child.OrganisationId));
        // After deletion OrganisationExists is false and the async getter returns null.
        await organisations.DeleteOrganisationById(child.OrganisationId, tenantId);
        Assert.False(await organisations.OrganisationExists(child.OrganisationId));
        Assert.Null(await organisations.GetOrganisationByIdAsync(child.OrganisationId));
    }

    [Fact]
    public async Task TenantsAreCreatedListedUpdatedAndDeleted()
    {
        // Tenants are managed through services from Joined called with no tenant or hierarchy.
        var tenants = Joined().Get<ITenantDataService>();
        // CreateTenantAsync takes a name and a description and returns the new tenant's id;
        // CreateTenant returns one synchronously from a name alone.
        var first = await tenants.CreateTenantAsync("First", "one");
        var second = tenants.CreateTenant("Second");
        // A full tenant from NewTenant gives DeleteTenantAndAllData data to remove, and its
        // services are kept to check afterwards that its organisations are gone.
        var (services, tenantId, _) = await NewTenant();

        var tenant = await tenants.GetTenant(first);
        tenant.PrimaryUrl = "http://127.0.0.1:1";
        var updated = await tenants.UpdateTenant(first, tenant);
        // A tenant made with CreateTenantAsync has exactly one language, the default en-GB.
        var language = Assert.Single(await tenants.GetTenantLanguages(first));
        await tenants.DeleteTenant(second);
        await tenants.DeleteTenantAndAllData(Guid.Parse(tenantId));

        Assert.Equal("one", tenant.TenantDescription);
        Assert.Equal("http://127.0.0.1:1", updated.PrimaryUrl);
        Assert.True(language.Default);
        Assert.Equal("en-GB", language.Name);
        Assert.Contains(await tenants.GetTenants(), t => t.TenantId == first);
        // Both deletion paths leave GetTenant returning null.
        Assert.Null(await tenants.GetTenant(second));
        Assert.Null(await tenants.GetTenant(Guid.Parse(tenantId)));
        Assert.Empty(await services.Get<IOrganisationDataService>().GetOrganisations());
    }

    [Fact]
    public async Task TenantExportIsImportedIntoAnotherTenant()
    {
        var (services, source, root) = await NewTenant();
        var (targetServices, target, targetRoot) = await NewTenant();
        // A terminology change on the source root is the marker that shows the import carried data
        // across.
        await services.Get<ITerminologyDataService>().UpdateSingleTerminology(root.OrganisationId, "Group", "en-GB", "Class");
        var tenants = services.Get<ITenantDataService>();

        // ExportTenant reads the source tenant by id and ImportTenant loads the result into the
        // target by id; the calls run through the source's services, yet the target's services see
        // the outcome.
        await tenants.ImportTenant(Guid.Parse(target), await tenants.ExportTenant(Guid.Parse(source)));

        var terms = await targetServices.Get<ITerminologyDataService>().GetCurrentTerminology(targetRoot.OrganisationId);
        Assert.Equal("Class", terms["Group"]["en-GB"]);
        // The target still has eight roles and one language after the import, so importing does
        // not add a second copy of what a new tenant already holds.
        Assert.Equal(8, (await targetServices.Get<IRoleDataService>().GetAllRoles()).Count);
        Assert.Single(await tenants.GetTenantLanguages(Guid.Parse(target)));
    }

    [Fact]
    public async Task TerminologyIsReadAndUpdatedWholeOrOneKeyAtATime()
    {
        var (services, tenantId, root) = await NewTenant();
        var terminology = services.Get<ITerminologyDataService>();
        // A child organisation shows how terminology passes down from the root.
        var child = await services.Get<IOrganisationDataService>().CreateChildOrganisation(root.OrganisationId, new Organisation { Name = Text("School") }, tenantId);

        // GetTerminology gives editable entries with a Value per language, while
        // GetCurrentTerminology below gives plain strings per key and language.
        var whole = await terminology.GetTerminology(root.OrganisationId);
        whole["User"]["en-GB"].Value = "Learner";
        await terminology.UpdateTerminology(root.OrganisationId, whole);
        // UpdateTerminology saves the whole set for one organisation; UpdateSingleTerminology
        // changes one key in one language for one organisation.
        await terminology.UpdateSingleTerminology(child.OrganisationId, "Group", "en-GB", "Class");

        var rootTerms = await terminology.GetCurrentTerminology(root.OrganisationId);
        var childTerms = await terminology.GetCurrentTerminology(child.OrganisationId);
        // Worked through: the root keeps every key of Terminology.Default, its User becomes
        // Learner from the whole update and its Group stays Group; the child gets Class from its
        // own single update and inherits Learner from the root.
        Assert.Equal(Terminology.Default.Keys.Order(), rootTerms.Keys.Order());
        Assert.Equal("Learner", rootTerms["User"]["en-GB"]);
        Assert.Equal("Group", rootTerms["Group"]["en-GB"]);
        Assert.Equal("Class", childTerms["Group"]["en-GB"]);
        Assert.Equal("Learner", childTerms["User"]["en-GB"]);
    }

    [Fact]
    public async Task CustomPropertiesOfAnOrganisationIncludeThoseOfItsParents()
    {
        var (services, tenantId, root) = await NewTenant();
        var child = await services.Get<IOrganisationDataService>().CreateChildOrganisation(root.OrganisationId, new Organisation { Name = Text("School") }, tenantId);
        var groupTypeId = (await services.Get<IGroupTypeDataService>().GetAllGroupTypes()).First().GroupTypeId;
        // Four rows: User and Organisation on the root, GroupType and User on the child, each
        // named after its entity type followed by code.
        foreach (var (entity, organisation) in new[] { ("User", root), ("Organisation", root), ("GroupType", child), ("User", child) })
        {
            // The insert has no column list, so the values must follow the table's column order;
            // newid() gives each row its own id, and every row carries the group type id whatever
            // its entity type.
            await services.Get<IConnectionProvider>().ExecuteNonQueryAsync(
                "insert into CustomProperties values (@TenantId, newid(), @OrganisationId, @EntityType, @GroupTypeId, @PropertyName, 'string')",
                new SqlParameter("TenantId", tenantId), new SqlParameter("OrganisationId", organisation.OrganisationId),
                new SqlParameter("EntityType", entity), new SqlParameter("GroupTypeId", groupTypeId), new SqlParameter("PropertyName", entity + " code"));
        }
        var properties = services.Get<ICustomPropertyService>();

        // Properties of an organisation include its parents' but not its children's: the child
        // sees its own User property plus the root's, two in all, and the root only its own one.
        Assert.Equal(2, (await properties.GetUserCustomProperties(child.OrganisationId)).Count);
        Assert.Single(await properties.GetUserCustomProperties(root.OrganisationId));
        // The child has no Organisation property of its own, so the single one is the root's; the
        // root sees no GroupType property because the only one sits on the child.
        Assert.Equal("Organisation code", Assert.Single(await properties.GetOrganisationCustomProperties(child.OrganisationId)).PropertyName);
        Assert.Equal(groupTypeId, Assert.Single(await properties.GetGroupTypeCustomProperties(child.OrganisationId)).GroupTypeId);
        Assert.Empty(await properties.GetGroupTypeCustomProperties(root.OrganisationId));
    }

    [Fact]
    public async Task RowsAreLimitedToTheTenantAndHierarchyUnlessLifted()
    {
        var (services, tenantId, root) = await NewTenant();
        var (otherTenant, _, _) = await NewTenant();
        var child = await services.Get<IOrganisationDataService>().CreateChildOrganisation(root.OrganisationId, new Organisation { Name = Text("School") }, tenantId);
        var roleId = (await services.Get<IRoleDataService>().GetAllRoles()).First().RoleId;
        var atRoot = await services.Get<IUserDataService>().CreateUser(NewUser(root, roleId), "", tenantId, false);
        var inChild = await services.Get<IUserDataService>().CreateUser(NewUser(child, roleId), "", tenantId, false);
        // Joined with the tenant id and the child's hierarchy path gives services limited to that
        // branch.
        var childOnly = Joined(tenantId, child.OrganisationHierarchy!);
        // FOR JSON PATH with WITHOUT_ARRAY_WRAPPER makes SQL Server return one JSON object rather
        // than an array, which ExecuteQueryAsync reads as a single User.
        const string query = "select * from [dbo].[vw_User_Get] where userid = @UserId FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

        // Worked through for the root user: another tenant sees nothing; the child-only services
        // miss it through GetUserById but find the child's user; GetUserByIdNonHierarchy and
        // NoHierachyRLSConnectionProvider drop the hierarchy limit but keep the tenant one, so the
        // other tenant still gets null; only AdminRLSConnectionProvider finds the row from another
        // tenant.
        Assert.Null(await otherTenant.Get<IUserDataService>().GetUserById(atRoot.UserId));
        Assert.Null(await childOnly.Get<IUserDataService>().GetUserById(atRoot.UserId));
        Assert.NotNull(await childOnly.Get<IUserDataService>().GetUserById(inChild.UserId));
        Assert.NotNull(await childOnly.Get<IUserDataService>().GetUserByIdNonHierarchy(atRoot.UserId));
        Assert.NotNull(await childOnly.Get<NoHierachyRLSConnectionProvider>().ExecuteQueryAsync<User>(query, new SqlParameter("UserId", atRoot.UserId)));
        Assert.Null(await otherTenant.Get<NoHierachyRLSConnectionProvider>().ExecuteQueryAsync<User>(query, new SqlParameter("UserId", atRoot.UserId)));
        Assert.NotNull(await otherTenant.Get<AdminRLSConnectionProvider>().ExecuteQueryAsync<User>(query, new SqlParameter("UserId", atRoot.UserId)));
    }
}
