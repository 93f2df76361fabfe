/*
 * Reads and changes organisations in the database through IConnectionProvider. Reads of whole
 * organisations use FOR JSON, so the provider's query methods receive JSON text to return as
 * Organisation objects; id and existence reads select one plain column for the scalar methods.
 * Each change calls a stored procedure with the model serialised by the shared
 * JsonSerializerOptions, then reads the organisation back by id, so callers get what the database
 * holds. Creation also informs the tenant's own system through the tenant-system service.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services
{
    public class OrganisationDataService : IOrganisationDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly IMyprogressUserDataService _myprogressUserDataService;
        private const string OrganisationCreateSP = "sp_OrganisationCreate";
        private const string OrganisationUpdateSP = "sp_OrganisationUpdate";
        private const string OrganisationDeleteSP = "sp_OrganisationDelete";

        private const string GetOrganisationsSQL = @"
select * 
from [dbo].[vw_Organisation_Get]
FOR JSON PATH
";

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER drops the surrounding brackets, so the answer is one JSON object
        /// that reads as a single Organisation.
        /// </summary>
        private const string GetOrganisationByIdSQL = @"
select * 
from [dbo].[vw_Organisation_Get]
where OrganisationId = @OrganisationId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        private const string GetOrganisationByReferenceSQL = @"
select * 
from [dbo].[vw_Organisation_Get]
where Reference = @OrganisationReference
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        /// <summary>
        /// No FOR JSON here, because the scalar methods read the first column of the first row; a
        /// SystemId with no match gives no row.
        /// </summary>
        private const string GetOrganisationIdBySystemId = @"
select [OrganisationId]
from [dbo].[vw_Organisation_Get]
where SystemId = @SystemId
";

        /// <summary>
        /// Finds a user's organisation by joining the user's OrganisationId to the organisation
        /// view; a user missing from vw_User_Get gives no row.
        /// </summary>
        private const string GetOrganisationByUserIdSQL = @"
select o.* 
from [dbo].[vw_Organisation_Get] as o
inner join [dbo].[vw_User_Get] as u on u.OrganisationId = o.OrganisationId
where u.UserId = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        private const string GetOrganisationIdByUserIdSQL = @"
select [OrganisationId]
from [dbo].[vw_User_Get]
where UserId = @UserId
";

        /// <summary>
        /// Gives one row holding 1 when the organisation is in the view and no row otherwise, which
        /// OrganisationExists turns into false.
        /// </summary>
        private const string GetExistsOrganisation = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[vw_Organisation_Get]
where [OrganisationId] = @OrganisationId
";

        /// <summary>
        /// Reads the Organisations table rather than the view, and ReferenceExists runs it through
        /// NoHierachyRLSConnectionProvider alone.
        /// </summary>
        private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where [Reference] = @OrganisationReference
";

        public OrganisationDataService(IConnectionProvider connectionProvider, NoHierachyRLSConnectionProvider noHierachyConnectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<OrganisationDataService> log, IMyprogressUserDataService myprogressUserDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
        }

        public async Task<List<Organisation>> GetOrganisations()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Organisation>(GetOrganisationsSQL);
        }

        public async Task<Organisation?> GetOrganisationByIdAsync(Guid id)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrganisationByIdSQL, new SqlParameter(Strings.pOrganisationId, id));
        }

        public Organisation? GetOrganisationById(Guid id)
        {
            return _connectionProvider.ExecuteQuery<Organisation>(GetOrganisationByIdSQL, new SqlParameter(Strings.pOrganisationId, id));
        }

        public async Task<Organisation?> GetOrganisationByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrganisationByReferenceSQL, new SqlParameter(Strings.pOrganisationReference, reference));
        }

        public async Task<Guid?> GetOrganisationBySystemIdAsync(string systemId)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetOrganisationIdBySystemId, new SqlParameter(Strings.pSystemId, systemId));
        }

        public async Task<Organisation> GetOrganisationByUserId(Guid userId)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrganisationByUserIdSQL, new SqlParameter(Strings.pUserId, userId));
        }

        public async Task<Guid> GetOrganisationIdByUserId(Guid userId)
        {
            // A user with no row gives Guid.Empty rather than null, so callers must test against
            // Guid.Empty.
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetOrganisationIdByUserIdSQL, new SqlParameter(Strings.pUserId, userId)) ?? Guid.Empty;
        }

        public async Task<bool> OrganisationExists(Guid id)
        {
            return await _connectionProvider.ExecuteScalarAsync<bool?>(GetExistsOrganisation, new SqlParameter(Strings.pOrganisationId, id)) ?? false;
        }

        /// <summary>
        /// Works in this order: the procedure inserts the organisation under parentId and returns
        /// its new id, the tenant's system is told, and the row is read back. A failure to reach
        /// the tenant's system is only logged, so the organisation stays in the database and is
        /// still returned.
        /// </summary>
        public async Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId)
        {
            // Serialised before the tenant-system call writes the new ids onto this same model, so
            // the procedure gets the model exactly as the caller sent it.
            var serializedOrganisation = JsonSerializer.Serialize(model, _jsonSerializerOptions);

            var organisationId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(OrganisationCreateSP,
                new SqlParameter(Strings.pParentId, parentId),
                new SqlParameter(Strings.pOrganisation, serializedOrganisation));

            try
            {
                await _myprogressUserDataService.CreateOrganisation(organisationId, parentId, model, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not create organisation {OrganisationId} in the tenant's system.", organisationId);
            }
            // Reading back returns the stored organisation, including anything the procedure set,
            // rather than the model passed in.
            return await GetOrganisationByIdAsync(organisationId);
        }

        public async Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationUpdateSP,
                new SqlParameter(Strings.pOrganisationId, id),
                new SqlParameter(Strings.pOrganisation, JsonSerializer.Serialize(model, _jsonSerializerOptions)));
            return await GetOrganisationByIdAsync(id);
        }

        /// <summary>
        /// Blocking twin of UpdateOrganisationAsync, with the same two steps.
        /// </summary>
        public Organisation UpdateOrganisation(Guid id, Organisation model)
        {
            _connectionProvider.ExecuteNonQueryStoredProcedure(OrganisationUpdateSP,
                new SqlParameter(Strings.pOrganisationId, id),
                new SqlParameter(Strings.pOrganisation, JsonSerializer.Serialize(model, _jsonSerializerOptions)));
            return GetOrganisationById(id);
        }

        /// <summary>
        /// Deletes in the database only; unlike creation, nothing is sent to the tenant's system.
        /// </summary>
        public async Task DeleteOrganisationById(Guid id, string tenantId)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationDeleteSP, new SqlParameter(Strings.pOrganisationId, id));
        }

        public async Task<bool> ReferenceExists(string reference)
        {
            return await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference, new SqlParameter(Strings.pOrganisationReference, reference)) ?? false;
        }
    }
}
