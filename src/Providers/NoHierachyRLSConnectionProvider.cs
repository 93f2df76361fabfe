/*
 * Opens SQL Server connections whose session context carries the request's tenant id and a fixed
 * organisation hierarchy of '/'. Each call resolves the connection string, opens the connection
 * and runs both sp_set_session_context calls in one command before returning the connection. If
 * that command fails, the connection is disposed and the error is rethrown, so the caller gets
 * either a prepared connection or an exception. The sync and async overrides follow the same
 * steps.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Synemex.Security.Core;

namespace Administration.Data.Providers;

public class NoHierachyRLSConnectionProvider : RLSConnectionProvider
{
    public NoHierachyRLSConnectionProvider(IDynamicConnectionStringProvider dynamicConnectionStringProvider, IRequestContext requestContext, JsonSerializerOptions jsonSerializerOptions, ILogger<NoHierachyRLSConnectionProvider> logger) : base(dynamicConnectionStringProvider, requestContext, jsonSerializerOptions, logger)
    {
    }

    public override SqlConnection GetOpenConnection()
    {
        var connection = new SqlConnection(_dynamicConnectionStringProvider.GetConnectionString());
        connection.Open();

        // OrganisationHierarchy is set to the literal '/' rather than taken from the request
        // context; only the tenant id comes from the caller's context.
        const string setSessionCommand = @"
EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;
EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value='/';
";

        using (var command = connection.CreateCommand())
        {
            command.CommandText = setSessionCommand;
            command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
            // If the session command fails, the caller never receives the connection, so it is
            // disposed here before the exception is rethrown with its original stack.
            try
            {
                command.ExecuteNonQuery();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        return connection;
    }

    public override async Task<SqlConnection> GetOpenConnectionAsync()
    {
        string connectionString = await _dynamicConnectionStringProvider.GetConnectionStringAsync();

        var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        const string setSessionCommand = @"
EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;
EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value='/';
";

        using (var command = connection.CreateCommand())
        {
            command.CommandText = setSessionCommand;
            command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
            try
            {
                await command.ExecuteNonQueryAsync();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        return connection;
    }
}
