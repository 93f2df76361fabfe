/*
 * Sets the TENANTID and OrganisationHierarchy keys of SQL Server session context each time EF Core
 * opens a connection, taking the values from the current request context. Database code can then
 * read them with SESSION_CONTEXT to limit rows by tenant and hierarchy. The sync and async
 * overrides do the same work, so both ways of opening behave alike.
 */
using Synemex.Security.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;

namespace Administration.Data.EFCore;

public class RLSInterceptor : DbConnectionInterceptor
{
    private readonly IRequestContext _context;

    public RLSInterceptor(IRequestContext requestContext)
    {
        _context = requestContext;
    }
    
    /// <summary>
    /// Runs after the connection is open, so the values apply to the commands EF Core sends next on
    /// it.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        // Without a request context the connection opens with no keys set.
        if (_context is not null)
        {
            using var cmd = connection.CreateCommand();

            // Each key is set only when its value is non-empty, and a key left unset reads back as
            // NULL from SESSION_CONTEXT.
            if (!string.IsNullOrEmpty(_context.TenantId))
            {
                cmd.CommandText = "EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;";
                cmd.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
                cmd.ExecuteNonQuery();
            }

            if (!string.IsNullOrEmpty(_context.OrganisationHierarchy))
            {
                cmd.CommandText = "EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;";
                cmd.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
                cmd.ExecuteNonQuery();
            }
        }

        // The base call comes last, after the keys are set.
        base.ConnectionOpened(connection, eventData);
    }


    
    /// <summary>
    /// Async twin of ConnectionOpened, so any change to the keys or their conditions must be made
    /// in both methods.
    /// </summary>
    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = new CancellationToken())
    {
        if (_context is not null)
        {
            await using var cmd = connection.CreateCommand();

            if (!string.IsNullOrEmpty(_context.TenantId))
            {
                cmd.CommandText = "EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;";
                cmd.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
                // The cancellation token is passed through, so a cancelled open stops before the
                // hierarchy key is set.
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            if (!string.IsNullOrEmpty(_context.OrganisationHierarchy))
            {
                cmd.CommandText = "EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;";
                cmd.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken); 
    }
}
