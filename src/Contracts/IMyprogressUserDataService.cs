/*
 * Creates groups, organisations and users and deletes organisation groups, each by ids the caller
 * supplies. User creation takes the name, email, password and role name directly.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IMyprogressUserDataService
{
    Task CreateGroup(Guid groupId, Guid organisationId, Group group, string tenantId);

    Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId);

    Task CreateUser(User user, Guid userId, Guid organisationId, string userName, string email, string password, string roleName);

    Task DeleteOrganisationGroup(Guid id, string tenantId);
}
