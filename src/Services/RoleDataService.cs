/*
 * Reads roles as JSON from the vw_Role_Get view through the connection provider, either all of
 * them or those that apply to one organisation.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Microsoft.Extensions.Logging;

using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services
{
    public class RoleDataService : IRoleDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        /// <summary>
        /// A role applies when the organisation's hierarchy node descends from the role's node, and
        /// IsDescendantOf counts equal nodes too. For example, a role at /1/ matches organisations
        /// at /1/ and /1/3/.
        /// </summary>
        private const string GetRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwRg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";

        private const string GetAllRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
FOR JSON PATH
";

        public RoleDataService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<RoleDataService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

        public async Task<List<Role>> GetAllRoles()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);
        }

        public async Task<List<Role>> GetRoles(Guid organisationId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetRolesSQL, new SqlParameter[]
            {
                new("organisationId", organisationId)
            });
        }
    }
}
