/*
 * Opens SQL Server connections that carry an admin flag in their session context. Each call
 * resolves the connection string through the dynamic connection string provider and opens the
 * connection. It then runs sp_set_session_context to set the MKMADMINQUERY key to 1 and returns
 * the still-open connection. The sync and async overrides of RLSConnectionProvider follow the same
 * steps, and both rely on the connection string provider and request context that the base class
 * holds.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Synemex.Security.Core;

namespace Administration.Data.Providers;

public class AdminRLSConnectionProvider : RLSConnectionProvider
{
    public AdminRLSConnectionProvider(IDynamicConnectionStringProvider dynamicConnectionStringProvider, IRequestContext requestContext, JsonSerializerOptions jsonSerializerOptions, ILogger<AdminRLSConnectionProvider> logger) : base(dynamicConnectionStringProvider, requestContext, jsonSerializerOptions, logger)
    {
    }

    /// <summary>
    /// Builds a new connection on every call, and the caller owns it and must dispose it. The
    /// session key set below stays attached to that connection's session, so every command the
    /// caller runs on it sees MKMADMINQUERY = 1.
    /// </summary>
    public override SqlConnection GetOpenConnection()
    {
        var connection = new SqlConnection(_dynamicConnectionStringProvider.GetConnectionString());
        connection.Open();

        const string setSessionCommand = @"
EXEC sp_set_session_context @key=N'MKMADMINQUERY', @value=1;
";

        using (var command = connection.CreateCommand())
        {
            command.CommandText = setSessionCommand;
            command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
            command.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
            command.ExecuteNonQuery();
        }

        return connection;
    }

    /// <summary>
    /// Async twin of GetOpenConnection: the connection string lookup, the open and the session
    /// command are each awaited, in the same order.
    /// </summary>
    public override async Task<SqlConnection> GetOpenConnectionAsync()
    {
        string connectionString = await _dynamicConnectionStringProvider.GetConnectionStringAsync();

        var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        const string setSessionCommand = @"
EXEC sp_set_session_context @key=N'MKMADMINQUERY', @value=1;
";

        using (var command = connection.CreateCommand())
        {
            command.CommandText = setSessionCommand;
            command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
            command.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
            await command.ExecuteNonQueryAsync();
        }

        return connection;
    }
}
