/*
 * Tenant administration over SQL Server through an injected connection provider. Creation, update,
 * deletion, export and import run stored procedures, while reads run inline FOR JSON queries that
 * the provider turns into Tenant or LocalizationModel objects. Export and import move a whole
 * tenant as one JSON document through streams. UpdateTenant re-reads the tenant after the
 * procedure, so its result reflects what the database stored. CreateTenant and CreateTenantAsync
 * build the same parameter list and must be kept in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Services
{
    public class TenantDataService : ITenantDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private const string TenantCreateSP = "sp_TenantCreate";
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITerminologyDataService _terminologyDataService;

        public TenantDataService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<TenantDataService> log) {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }


        /// <summary>
        /// Sends the name and the description, then two default group types and eight default role
        /// names as JSON arrays, then one parameter per entry of Terminology.Default, whose keys
        /// are used directly as parameter names. The procedure returns the new tenant's Guid as a
        /// scalar.
        /// </summary>
        public async Task<Guid> CreateTenantAsync(string name, string description = null) {
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("name", name));
            parms.Add(new SqlParameter("description", description));
            parms.Add(new SqlParameter("defaultGroupTypes", "[{\"name\":\"Group\"},{\"name\":\"Cohort\"}]"));
            parms.Add(new SqlParameter("defaultRoles", "[{\"name\":\"SystemAdmin\"},{\"name\":\"Student\"},{\"name\":\"PracticeSupervisor\"},{\"name\":\"PracticeAssessor\"},{\"name\":\"Tutor\"},{\"name\":\"Coordinator\"},{\"name\":\"CourseAdmin\"},{\"name\":\"NominatedAssessor\"}]"));
            foreach (var kvp in Terminology.Default)
            {
                parms.Add(new SqlParameter(kvp.Key, kvp.Value));
            }
            return await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(TenantCreateSP, parms.ToArray());
        }

        /// <summary>
        /// Synchronous twin of CreateTenantAsync with an identical parameter list.
        /// </summary>
        public Guid CreateTenant(string name, string description = null)
        {
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("name", name));
            parms.Add(new SqlParameter("description", description));
            parms.Add(new SqlParameter("defaultGroupTypes", "[{\"name\":\"Group\"},{\"name\":\"Cohort\"}]"));
            parms.Add(new SqlParameter("defaultRoles", "[{\"name\":\"SystemAdmin\"},{\"name\":\"Student\"},{\"name\":\"PracticeSupervisor\"},{\"name\":\"PracticeAssessor\"},{\"name\":\"Tutor\"},{\"name\":\"Coordinator\"},{\"name\":\"CourseAdmin\"},{\"name\":\"NominatedAssessor\"}]"));
            foreach (var kvp in Terminology.Default)
            {
                parms.Add(new SqlParameter(kvp.Key, kvp.Value));
            }
            return _connectionProvider.ExecuteScalarStoredProcedure<Guid>(TenantCreateSP, parms.ToArray());
        }

        /// <summary>
        /// Flips the stored LTR flag into TextDirection: LTR = 1 gives 0, while 0 or NULL falls to
        /// the ELSE branch and gives 1. FOR JSON PATH without a wrapper option yields a JSON array,
        /// which matches the list read in GetTenantLanguages.
        /// </summary>
        private const string GetTenantLanguagesSQL = @"
    SELECT [Language] AS [Name],
           [CountryCode],
           [LanguageCode],
           [Default] AS [Default],
           CASE WHEN [LTR] = 1 THEN 0 ELSE 1 END AS [TextDirection]
            FROM [dbo].[TenantLanguages]
            WHERE [TenantId] = @TenantId
            FOR JSON PATH";
        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER makes the result a single JSON object rather than an array, which
        /// suits the single Tenant that GetTenant reads.
        /// </summary>
        private const string GetSimpleTenantByIdSQL = @"
SELECT [TenantId]
      ,[TenantName]
      ,[PrimaryUrl]
      ,[TenantDescription]
      ,[TenantShortName]
      ,[ApigatewayUrl]
  FROM [dbo].[Tenants]
WHERE TenantId = @TenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
        /// <summary>
        /// The id is passed in its string form rather than as a Guid parameter.
        /// </summary>
        public async Task<Tenant> GetTenant(Guid tenantId) {
            return await _connectionProvider.ExecuteQueryAsync<Tenant>(GetSimpleTenantByIdSQL, new SqlParameter("TenantId", tenantId.ToString()));
        }

        private const string TenantUpdateSP = "sp_TenantUpdate";
        private const string TenantDeleteSP = "sp_TenantDelete";
        private const string TenantDeleteAllDataSP = "sp_TenantDeleteAllData";
        private const string TenantExportSP = "sp_TenantExport";
        private const string TenantImportSP = "sp_TenantImport";

        /// <summary>
        /// There is no WHERE clause, so every Tenants row the query can see comes back as one JSON
        /// array.
        /// </summary>
        private const string GetTenantsSQL = @"
SELECT [TenantId]
      ,[TenantName]
      ,[PrimaryUrl]
      ,[TenantDescription]
      ,[TenantShortName]
      ,[ApigatewayUrl]
  FROM [dbo].[Tenants]
FOR JSON PATH
";

        public async Task<List<Tenant>> GetTenants() {
            return await _connectionProvider.ExecuteListQueryAsync<Tenant>(GetTenantsSQL);
        }

        /// <summary>
        /// Serializes the whole tenant with the shared options, then returns a fresh read through
        /// GetTenant, so the caller sees what the procedure stored rather than the object it sent.
        /// </summary>
        public async Task<Tenant> UpdateTenant(Guid tenantId, Tenant tenant) {
            var tenantJson = JsonSerializer.Serialize(tenant, _jsonSerializerOptions);
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantUpdateSP, new SqlParameter("tenantId", tenantId), new SqlParameter("tenant", tenantJson));
            return await GetTenant(tenantId);
        }

        public async Task DeleteTenant(Guid tenantId) {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantDeleteSP, new SqlParameter("tenantId", tenantId));
        }

        public async Task DeleteTenantAndAllData(Guid tenantId) {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantDeleteAllDataSP, new SqlParameter("tenantId", tenantId));
        }

        /// <summary>
        /// The tenant's languages, roles, group types and terminology as one JSON document.
        /// </summary>
        public async Task<Stream> ExportTenant(Guid tenantId) {
            // The procedure returns the export as one scalar string. It is encoded as UTF-8 into a
            // MemoryStream positioned at its start, and the caller is responsible for disposing
            // that stream.
            var json = await _connectionProvider.ExecuteScalarStoredProcedureAsync<string>(TenantExportSP, new SqlParameter("tenantId", tenantId));
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// The StreamReader is disposed when the method ends, which also disposes the caller's
        /// stream. The document is read into memory in full, from the stream's current position,
        /// and passed as a single parameter.
        /// </summary>
        public async Task ImportTenant(Guid tenantId, Stream tenant) {
            using var reader = new StreamReader(tenant);
            var json = await reader.ReadToEndAsync();
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantImportSP, new SqlParameter("tenantId", tenantId), new SqlParameter("tenant", json));
        }

        public async Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId) {
            return await _connectionProvider.ExecuteListQueryAsync<LocalizationModel>(GetTenantLanguagesSQL, new SqlParameter("TenantId", tenantId.ToString()));
        }
    }
}
