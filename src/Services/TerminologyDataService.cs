/*
 * Reads and updates an organisation's terminology. Reads query a terminology view by organisation
 * id into a Terminology object. Updates run stored procedures, either for the whole set sent as
 * JSON or for a single key in a single language. GetCurrentTerminology reshapes the stored object
 * into a plain dictionary of TranslatedProperty values, and UpdateTerminology re-reads after
 * writing so its result reflects the database.
 */
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class TerminologyDataService : ITerminologyDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private const string TerminologyUpdateSP = "sp_TerminologyUpdate";
        private const string SingleTerminologyUpdateSP = "sp_SingleTerminologyUpdate";
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        private const string GetOrgTerminologyByIdSQL = @"
Select [Terminology]
 from [dbo].[vw_Terminology_Get]
 WHERE OrganisationId = @OrganisationId
";

        public TerminologyDataService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<TerminologyDataService> log) {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

        /// <summary>
        /// Copies term one level deep. For each outer key, a new TranslatedProperty receives, under
        /// each inner key, the .Value of that entry's value, so term[k][l].Value ends up as
        /// result[k][l].
        /// </summary>
        public async Task<Dictionary<string, TranslatedProperty>> GetCurrentTerminology(Guid organisationId) {
            
            var term = await _connectionProvider.ExecuteQueryAsync<Terminology>(GetOrgTerminologyByIdSQL, new SqlParameter("organisationId", organisationId));

            var responseDict = new Dictionary<string, TranslatedProperty>();

            foreach (var key in term.Keys)
            {
                var innerDict = new TranslatedProperty();
                foreach (var keyValue in term[key])
                {
                    innerDict[keyValue.Key] = keyValue.Value.Value;
                }
                responseDict[key] = innerDict;
            }

            return responseDict;
        }

        public async Task<Terminology> GetTerminology(Guid organisationId) {
            return await _connectionProvider.ExecuteQueryAsync<Terminology>(GetOrgTerminologyByIdSQL, new SqlParameter("organisationId", organisationId));
        }

        /// <summary>
        /// Sends the whole terminology as one JSON parameter, then returns the stored state read
        /// back through GetTerminology.
        /// </summary>
        public async Task<Terminology> UpdateTerminology(Guid organisationId, Terminology terminology) {

            var terminologyJson = JsonSerializer.Serialize(terminology, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TerminologyUpdateSP,
                new SqlParameter("organisationId", organisationId), new SqlParameter("terminology", terminologyJson));

            return await GetTerminology(organisationId);
        }

        /// <summary>
        /// Changes a single value addressed by organisation, terminology key and language; nothing
        /// is read back.
        /// </summary>
        public async Task UpdateSingleTerminology(Guid organisationId, string terminologyKey, string language, string terminologyValue)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(SingleTerminologyUpdateSP,
                new SqlParameter("organisationId", organisationId), 
                new SqlParameter("terminologyKey", terminologyKey), 
                new SqlParameter("terminologyLanguage", language), 
                new SqlParameter("terminologyValue", terminologyValue));
        }
    }
}
