/*
 * Manages the tenant lifecycle: create returning the new id, list, read, update, delete with or
 * without its data, export to a stream, import from one, and list a tenant's languages. Tenant is
 * written with its full namespace throughout.
 */
using Administration.Data.Models.Structure;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Contracts;

public interface ITenantDataService
{
    Task<Guid> CreateTenantAsync(string name, string? description = null);

    Guid CreateTenant(string name, string? description = null);
    
    Task<List<Administration.Data.Models.Structure.Tenant>> GetTenants();
    
    Task<Administration.Data.Models.Structure.Tenant> GetTenant(Guid tenantId);
    
    Task<Administration.Data.Models.Structure.Tenant> UpdateTenant(Guid tenantId, Administration.Data.Models.Structure.Tenant tenant);
    
    Task DeleteTenant(Guid tenantId);

    Task DeleteTenantAndAllData(Guid tenantId);

    Task<Stream> ExportTenant(Guid tenantId);

    Task ImportTenant(Guid tenantId, Stream tenant);
    
    Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
}
