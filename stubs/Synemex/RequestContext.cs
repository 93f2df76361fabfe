// Stand-in for the maker's request context package (not served): the tenant and organisation
// hierarchy of the current request, as the host sets them.
namespace Synemex.Security.Core;

public interface IRequestContext
{
    string TenantId { get; set; }

    string OrganisationHierarchy { get; set; }
}

public class RequestContext : IRequestContext
{
    public string TenantId { get; set; } = "";

    public string OrganisationHierarchy { get; set; } = "";
}
