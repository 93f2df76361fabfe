/*
 * User administration over SQL Server with two connection providers. The injected
 * IConnectionProvider serves most reads and writes. NoHierachyRLSConnectionProvider, which sets
 * only the tenant id and a '/' hierarchy, serves no-hierarchy creation, lookup by email and the
 * email existence check. Writes serialize users to JSON, call stored procedures and then re-read
 * the stored users from vw_User_Get. Creation can also post a verification request to the tenant's
 * primary URL, and it then creates the user through IMyprogressUserDataService, whose failures are
 * logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services
{
    public class UserDataService : IUserDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly ITenantDataService _tenantDataService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly IDataClient _dataClient;
        private readonly IMyprogressUserDataService _myprogressUserDataService;

        private const string UserCreateSP = "sp_UserCreate";
        private const string UserUpdateSP = "sp_UserUpdate";
        private const string UserDeleteSP = "sp_UserDelete";
        private const string UserCreateBulkSP = "sp_UserCreateBulk";

        private const string GetUserByIdSQL = @"
select * 
from [dbo].[vw_User_Get]
where userid = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
        private const string GetUsersByIdsSQL = @"
select vug.* 
from [dbo].[vw_User_Get] as vug
inner join @ids as i on vug.userid = i.GuidId
FOR JSON PATH
";

        private const string GetUserByEmailSQL = @"
select * 
from [dbo].[vw_User_Get]
where email = @email
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        private const string GetUserBySearchPropertiesSQL = @"
select * 
from [dbo].[vw_User_Get]
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        /// <summary>
        /// Each criterion is switched off by an empty parameter, which is why
        /// GetUserBySearchProperties turns nulls into ''. A row matches on email, on external
        /// identifier, or on both names appearing among the values of the JSON FirstName and
        /// LastName columns. With no ORDER BY, TOP 1 picks an unspecified row when several match.
        /// For example, with only an external identifier supplied, only the second branch can
        /// match.
        /// </summary>
        private const string GetUserBySearchPropertiesFilterSQL = @"
select top 1 * 
from [dbo].[vw_User_Get]
where (@email <> '' and [Email] = @email)
   or (@externalIdentifier <> '' and [ExternalIdentifier] = @externalIdentifier)
   or (@firstName <> '' and @lastName <> ''
       and exists (select 1 from openjson([FirstName]) as fn where fn.[value] = @firstName)
       and exists (select 1 from openjson([LastName]) as ln where ln.[value] = @lastName))
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public UserDataService(IConnectionProvider connectionProvider, NoHierachyRLSConnectionProvider noHierachyConnectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<UserDataService> log, ITenantDataService tenantDataService, IDataClient dataClient, IMyprogressUserDataService myprogressUserDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _tenantDataService = tenantDataService;
            _dataClient = dataClient;
            _myprogressUserDataService = myprogressUserDataService;
        }


        /// <summary>
        /// Runs in this order: store the user, optionally send verification, then create the user
        /// through IMyprogressUserDataService with the role "student". The returned user is re-read
        /// through the injected provider.
        /// </summary>
        public async Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification)
        {
            var userJson = JsonSerializer.Serialize(user, _jsonSerializerOptions);
            var userId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(UserCreateSP, new SqlParameter("user", userJson));
            if (sendVerification)
            {
                await SendVerification(userId, authToken, tenantId);
            }

            // A failure here is logged and swallowed, so the user stored above is kept and still
            // returned.
            try
            {
                await _myprogressUserDataService.CreateUser(user, userId, user.OrganisationId, user.Email, user.Email, tenantId, "student" );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not create user {UserId} in the tenant's system.", userId);
            }

            return await GetUserById(userId);
        }

        private const string GetExistsEmail = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Users]
where [Email] = @email
";

        /// <summary>
        /// Same flow as CreateUser, but stored and re-read through the no-hierarchy provider, with
        /// the role chosen by the caller.
        /// </summary>
        public async Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerification, string roleName)
        {
            var userJson = JsonSerializer.Serialize(user, _jsonSerializerOptions);
            var userId = await _noHierachyConnectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(UserCreateSP, new SqlParameter("user", userJson));
            if (sendVerification)
            {
                // Passes in the user JSON read through the no-hierarchy provider, so
                // SendVerification does not fall back to GetUserById on the injected provider.
                await SendVerification(userId, authToken, tenantId, JsonSerializer.Serialize(await GetUserByIdNonHierarchy(userId), _jsonSerializerOptions));
            }

            try
            {
                await _myprogressUserDataService.CreateUser(user, userId, user.OrganisationId, user.Email, user.Email, tenantId, roleName);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not create user {UserId} in the tenant's system.", userId);
            }

            return await GetUserByIdNonHierarchy(userId);
        }

        /// <summary>
        /// Does nothing when tenantId is empty; otherwise tenantId must parse as a Guid or the Guid
        /// constructor throws. The request is posted only when both the tenant's PrimaryUrl and
        /// authToken are non-empty, though the user JSON is built before that check.
        /// </summary>
        public async Task SendVerification(Guid userId, string authToken, string tenantId, string json = "")
        {
            if (!string.IsNullOrEmpty(tenantId))
            {
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                var mpUrl = tenant.PrimaryUrl;

                if (string.IsNullOrEmpty(json))
                {
                    json = JsonSerializer.Serialize(await GetUserById(userId), 
                        _jsonSerializerOptions);
                }

                if (!string.IsNullOrEmpty(mpUrl) && !string.IsNullOrEmpty(authToken))
                {
                    await _dataClient.SendAsync(mpUrl,"/api/epadadmin/verification",authToken, json);
                }
            }
        }

        public async Task DeleteUser(Guid id) {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserDeleteSP, new SqlParameter("userId", id));
        }

        public async Task<User> GetUserById(Guid id) {
            return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter("userId", id));
        }

        public async Task<User> GetUserByIdNonHierarchy(Guid id)
        {
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter("userId", id));
        }

        public async Task<User> GetUserByEmail(string email)
        {
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetUserByEmailSQL, new SqlParameter("email", email));
        }


        public async Task<User> UpdateUser(Guid id, User user) {

            var userJson = JsonSerializer.Serialize(user, _jsonSerializerOptions);
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP, new SqlParameter("userId", id), new SqlParameter("user", userJson));

            return await GetUserById(id);
        }

        public async Task<List<User>> CreateUserBulk(List<User> users) {

            var usersJson = JsonSerializer.Serialize(users, _jsonSerializerOptions);

            // The bulk procedure returns the new ids, which are then read back as full users in
            // one query through GetUsersByIds.
            var ids = await _connectionProvider.ExecuteListScalarQueryStoredProcedureAsync<Guid>(UserCreateBulkSP,
                new SqlParameter("users", usersJson));

            return await GetUsersByIds(ids);
        }

        public async Task<List<User>> GetUsersByIds(List<Guid> userIds) {
            return await _connectionProvider.ExecuteListQueryAsync<User>(GetUsersByIdsSQL, Sql.GuidIdListParameter("ids", userIds));
        }

        public async Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName)
        {
            return await _connectionProvider.ExecuteQueryAsync<User>(GetUserBySearchPropertiesFilterSQL,
                new SqlParameter(Strings.pEmail, emailAddress ?? ""),
                new SqlParameter("externalIdentifier", uniqueIdentifier ?? ""),
                new SqlParameter("firstName", firstName ?? ""),
                new SqlParameter("lastName", lastName ?? ""));
        }

        public async Task GetUserByIdToStream(Guid id, Stream stream)
        {
            await JsonSerializer.SerializeAsync(stream, await GetUserById(id), _jsonSerializerOptions);
        }

        public async Task<bool> EmailExists(string email)
        {
            // The query yields a row only when a match exists, so no row gives null, which becomes
            // false.
            return (await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsEmail, new SqlParameter("email", email))).GetValueOrDefault(false);
        }
    }
}
