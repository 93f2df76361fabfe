/*
 * Lists group types, either every type or only those defined on a given organisation or its
 * ancestors. Both queries read vw_GroupType_Get and return JSON with FOR JSON PATH. The connection
 * provider turns that JSON into the returned list.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Microsoft.Extensions.Logging;

using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services
{
    public class GroupTypeDataService : IGroupTypeDataService
    {
		private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        /// <summary>
        /// Matches group types owned by the organisation itself or by any ancestor, because
        /// IsDescendantOf is true for a node compared with itself.
        /// </summary>
        private const string GetGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwGTg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";

        /// <summary>
        /// Has no organisation filter, so it returns every row the view exposes.
        /// </summary>
        private const string GetAllGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
FOR JSON PATH
";

        public GroupTypeDataService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<GroupTypeDataService> log)
        {
			_connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

		public async Task<List<GroupType>> GetAllGroupTypes()
		{
            return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetAllGroupTypesSQL);
        }

		public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
		{
			return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL,  new SqlParameter[]
            {
				new("organisationId", organisationId)
            });
        }
    }
}
