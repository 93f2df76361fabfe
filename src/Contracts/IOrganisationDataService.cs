/*
 * Reads and writes organisations: lookups by id, reference, system id or user, an existence check,
 * creating a child under a parent, update and delete. Some members come in sync and async forms,
 * and the nullable lookups may return no result.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IOrganisationDataService
{
    Task<List<Organisation>> GetOrganisations();
    
    Task<Organisation?> GetOrganisationByIdAsync(Guid id);
    
    Task<Organisation?> GetOrganisationByReferenceAsync(string reference);
    
    Task<Guid?> GetOrganisationBySystemIdAsync(string systemId);
    
    Organisation? GetOrganisationById(Guid id);
    
    Task<Organisation> GetOrganisationByUserId(Guid userId);

    Task<Guid> GetOrganisationIdByUserId(Guid userId);

    Task<bool> OrganisationExists(Guid id);

    Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId);

    Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model);
    
    Organisation UpdateOrganisation(Guid id, Organisation model);
    
    Task DeleteOrganisationById(Guid id, string tenantId);
    
    Task<bool> ReferenceExists( string reference);
}
