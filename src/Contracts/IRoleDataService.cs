/*
 * Lists roles, either all of them or only those of one organisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IRoleDataService
{
    Task<List<Administration.Data.Models.Structure.Role>> GetAllRoles();
    
    Task<List<Administration.Data.Models.Structure.Role>> GetRoles(Guid organisationId);
}
