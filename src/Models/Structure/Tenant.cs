/*
 * A tenant's name, descriptions and URLs; PrimaryUrl is where changes are sent to the tenant's own
 * system.
 */
namespace Administration.Data.Models.Structure;

public class Tenant
{
    public Guid TenantId { get; set; }

    public string TenantName { get; set; }

    public string? PrimaryUrl { get; set; }

    public string? TenantDescription { get; set; }

    public string? TenantShortName { get; set; }

    public string? ApigatewayUrl { get; set; }
}
