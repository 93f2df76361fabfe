/*
 * Reads and writes groups in SQL Server and mirrors creation and deletion into the tenant's system
 * through IMyprogressUserDataService. Writes serialize the whole group to JSON and pass it to a
 * stored procedure. Create and update then re-read the group through vw_Group_Get, so callers get
 * what was actually stored. The mirror step runs after the database write and only logs a failure,
 * so the local change stands even when the tenant's system was not updated.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class GroupDataService : IGroupDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        /// <summary>
        /// Used only by ReferenceExists; every other query goes through _connectionProvider.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private const string GroupCreateSP = "sp_GroupCreate";
        private const string GroupUpdateSP = "sp_GroupUpdate";
        private const string GroupDeleteSP = "sp_GroupDelete";

        private readonly IMyprogressUserDataService _myprogressUserDataService;

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER returns a single JSON object rather than an array, which matches
        /// the single Group that GetGroupById reads.
        /// </summary>
        private const string GetGroupByIdSQL = @"
		select * 
		from [dbo].[vw_Group_Get]
		where groupId = @GroupId
		FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
		";

        private const string GetGroupIdBySystemId = @"
        select [GroupId]
        from [dbo].[Groups]
        where SystemId = @SystemId
        ";

        /// <summary>
        /// Returns one row holding 1 when any group has the reference, and no row otherwise;
        /// ReferenceExists maps that empty result to false.
        /// </summary>
        private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Groups]
where [Reference] = @GroupReference
";

        public GroupDataService(IConnectionProvider connectionProvider, NoHierachyRLSConnectionProvider noHierachyConnectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<GroupDataService> log, IMyprogressUserDataService myprogressUserDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
        }

        public async Task<Guid?> GetGroupBySystemIdAsync(string systemId)
        {
            // The result type is Guid? so that a system id with no matching group can come back as
            // null.
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetGroupIdBySystemId, new SqlParameter[]
            {
                new("SystemId", systemId)
            });
        }

        public async Task<Group?> GetGroupById(Guid id)
        {
            var result = await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter[]
            {
                new("groupId", id)
            });

            // Make sure this is an empty array
            if (result != null && result.Users == null)
            {
                result.Users = new List<User>();
            }
            return result;
        }

        public async Task<Group?> UpdateGroup(Guid id, Group group)
        {
            var serializedGroup = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP, new SqlParameter[]
            {
                new("groupId", id),
                new("group", serializedGroup)
            });
            // Re-reading the group shows the caller what the procedure stored; the result is null
            // if the group can no longer be read.
            return await GetGroupById(id);
        }

        public async Task<Group?> CreateGroup(Group group, string tenantId)
        {
            var serializedGroup = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            // The procedure returns the new group's id as a scalar. That id is used both for the
            // mirror call and for the re-read.
            var groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupCreateSP, new SqlParameter[]
            {
                new("group", serializedGroup)
            });

            try
            {
                // This call runs only after the local insert has succeeded. A failure is logged
                // and swallowed, so the group may exist only in this database.
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not create group {GroupId} in the tenant's system.", groupId);
            }
            return await GetGroupById(groupId);
        }

        public async Task DeleteGroup(Guid id, string tenantId)
        {
            // The local delete runs first, so if it throws, the tenant's system is never
            // contacted.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupDeleteSP, new SqlParameter[]
            {
                new("groupId", id)
            });

            try
            {
                // As with create, a failure in the tenant's system is only logged, and the local
                // delete is not undone.
                await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not delete group {GroupId} in the tenant's system.", id);
            }
        }

        public async Task<bool> ReferenceExists(string reference)
        {
            // The ?? false handles the empty result, so an unused reference returns false instead
            // of null.
            return await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference, new SqlParameter[]
            {
                new("groupReference", reference),
            }) ?? false;
        }
    }
}
