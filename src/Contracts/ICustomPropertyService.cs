/*
 * Lists the custom property definitions for users, organisations and group types, each scoped by
 * an organisation id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ICustomPropertyService
{
    Task<List<CustomProperty>> GetUserCustomProperties(Guid orgId);
    Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId);
    Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId);
}
