/*
 * Wraps a pooled context factory so that each context it creates uses the current connection
 * string and carries the request's tenant and organisation hierarchy in its SQL Server session
 * context. Callers receive a context whose connection is already open and tagged.
 */
using Administration.Data.Contracts;
using Administration.Data.Services;
using Synemex.Security.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.EFCore;

public class EFCoreODataProviderScopedFactory : IDbContextFactory<EFCoreODataProvider>
{
    private readonly IDbContextFactory<EFCoreODataProvider> _pooledFactory;
    private readonly IRequestContext _context;
    private readonly IDynamicConnectionStringProvider _dynamicConnectionStringProvider;

    public EFCoreODataProviderScopedFactory(
        IDbContextFactory<EFCoreODataProvider> pooledFactory,
        IRequestContext requestContext,
        IDynamicConnectionStringProvider dynamicConnectionStringProvider)
    {
        _pooledFactory = pooledFactory;
        _context = requestContext;
        _dynamicConnectionStringProvider = dynamicConnectionStringProvider;
    }

    public EFCoreODataProvider CreateDbContext()
    {
        // A pooled instance may have served an earlier request, so the connection string and
        // session values below are set on every call.
        var context = _pooledFactory.CreateDbContext();
        try
        {
            // Must come before OpenConnection, because a connection string cannot be changed while the
            // connection is open.
            context.Database.SetConnectionString(_dynamicConnectionStringProvider.GetConnectionString());

            // Opened explicitly so that EF Core keeps this one connection for the context's lifetime.
            // Session context belongs to the connection, and a fresh connection would not carry the
            // values.
            context.Database.OpenConnection();

            using var cmd = context.Database.GetDbConnection().CreateCommand();
            // A null or empty TenantId skips the call and leaves the TENANTID key unset for this
            // session.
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
        catch
        {
            // The context goes back to the pool, closing the connection it opened.
            context.Dispose();
            throw;
        }

        return context;
    }
}
