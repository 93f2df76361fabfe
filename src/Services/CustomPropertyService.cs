/*
 * Fetches the custom property definitions that apply to an organisation, with one set each for
 * users, organisations and group types. Each method passes the organisation id as the single
 * parameter to a fixed query. The connection provider runs the query and returns the typed list.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class CustomPropertyService : ICustomPropertyService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        /// <summary>
        /// Keeps a property only when the requested organisation is the property's owning node or
        /// lies beneath it, within the same tenant, because IsDescendantOf is also true for a node
        /// itself. For example, a property set on a parent organisation also applies to each child
        /// organisation. FOR JSON PATH returns the matching rows as one JSON array.
        /// </summary>
        private const string GetUserCustomPropertiesByOrgId = @"
select ucp.* 
from [dbo].[vw_UserCustomProperties_Get] as ucp
inner join [Organisations] as o on ucp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(ucp.[OrganisationHierarchy]) = 1
FOR JSON PATH
";
        /// <summary>
        /// Uses the same tenant and ancestor rule as the user query, applied to the organisation
        /// property view.
        /// </summary>
        private const string GetOrganisationCustomPropertiesByOrgId = @"
select ocp.* 
from [dbo].[vw_OrganisationCustomProperties_Get] as ocp
inner join [Organisations] as o on ocp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(ocp.[OrganisationHierarchy]) = 1
FOR JSON PATH
";
        /// <summary>
        /// Uses the same tenant and ancestor rule again, applied to the group type property view.
        /// </summary>
        private const string GetGroupTypeCustomPropertiesByOrgId = @"
select gtcp.* 
from [dbo].[vw_GroupTypeCustomProperties_Get] as gtcp
inner join [Organisations] as o on gtcp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(gtcp.[OrganisationHierarchy]) = 1
FOR JSON PATH
";

        public CustomPropertyService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<CustomPropertyService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

		public async Task<List<CustomProperty>> GetUserCustomProperties(Guid orgId)
		{
            return await _connectionProvider.ExecuteListQueryAsync<CustomProperty>(GetUserCustomPropertiesByOrgId,
                new SqlParameter[]
                {
                    new SqlParameter("OrganisationId", orgId)
                });
        }

		public async Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId)
		{
            return await _connectionProvider.ExecuteListQueryAsync<CustomProperty>(GetOrganisationCustomPropertiesByOrgId,
                new SqlParameter[]
                {
                    new SqlParameter("OrganisationId", orgId)
                });
        }

		/// <summary>
		/// Unlike the other two methods, this one maps rows to GroupTypeCustomProperty rather than
		/// CustomProperty.
		/// </summary>
		public async Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId)
		{
            return await _connectionProvider.ExecuteListQueryAsync<GroupTypeCustomProperty>(GetGroupTypeCustomPropertiesByOrgId,
                new SqlParameter[]
                {
                    new SqlParameter("OrganisationId", orgId)
                });
        }
	}
}
