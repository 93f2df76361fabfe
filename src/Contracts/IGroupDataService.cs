/*
 * Reads and writes groups. Create and delete take the tenant id, and the system id lookup may
 * return no id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupDataService
{
    Task<Group> UpdateGroup(Guid id, Group group);
    Task<Group> CreateGroup(Group group, string tenantId);
    Task<Group> GetGroupById(Guid id);
    Task DeleteGroup(Guid id, string tenantId);
    
    Task<bool> ReferenceExists( string reference);
    
    Task<Guid?> GetGroupBySystemIdAsync(string systemId);
}
