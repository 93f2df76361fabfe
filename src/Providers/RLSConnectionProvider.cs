/*
 * Runs SQL text and stored procedures on a fresh SQL Server connection per call, after stamping
 * the session with the current request's tenant and organisation hierarchy. Every public execute
 * method follows the same path. GetOpenConnection or GetOpenConnectionAsync opens a connection and
 * sets the two session-context values, a command is built with the caller's parameters, and both
 * command and connection are disposed on return. Results come back as a scalar, as nothing, as a
 * list of first-column values, or as JSON text read from the first column and deserialized with
 * the shared serializer options. Most operations have both a synchronous and an asynchronous form.
 */
using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Synemex.Security.Core;
using System.Data;
using System.Text;
using System.Text.Json;

namespace Administration.Data.Providers
{
    public class RLSConnectionProvider : IConnectionProvider
    {
        /// <summary>
        /// Asked for a connection string on every open rather than once, so the string is never
        /// cached here.
        /// </summary>
        protected readonly IDynamicConnectionStringProvider _dynamicConnectionStringProvider;
        /// <summary>
        /// Supplies TenantId and OrganisationHierarchy, which are written into the session context
        /// of each connection opened here.
        /// </summary>
        protected readonly IRequestContext _context;
        /// <summary>
        /// Used for every JSON deserialization below, so property naming and casing rules come from
        /// the injected options.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        protected readonly ILogger<RLSConnectionProvider> _logger;
        public RLSConnectionProvider(IDynamicConnectionStringProvider dynamicConnectionStringProvider, IRequestContext requestContext, JsonSerializerOptions jsonSerializerOptions, ILogger<RLSConnectionProvider> logger)
        {
            _dynamicConnectionStringProvider = dynamicConnectionStringProvider;
            _context = requestContext;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = logger;
        }

        //Execute Query & SP

        public async Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters)
        {
            // The first column of the first row is cast straight to T, so T must match the
            // returned CLR type exactly; a boxed int, for example, cannot be cast to long. Unlike
            // ExecuteScalarAsync, this method does no DBNull mapping.
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    return (T)await command.ExecuteScalarAsync();
                }
            }
        }

        /// <summary>
        /// Blocking twin of ExecuteScalarStoredProcedureAsync, with the same direct-cast rule.
        /// </summary>
        public T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    return (T)command.ExecuteScalar();
                }
            }
        }
        public async Task ExecuteNonQueryAsync(string query, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    // CommandType stays Text, so the query runs as raw SQL and values belong in
                    // parameters rather than in the text.
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    // The affected-row count is discarded, so callers learn of failure only
                    // through a thrown exception.
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        public async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Blocking form of ExecuteNonQueryStoredProcedureAsync; the affected-row count is likewise
        /// discarded.
        /// </summary>
        public void ExecuteNonQueryStoredProcedure(string storedProcedure, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public async Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[]? parameters) where T : new()
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    // Column 0 of each row must be a string. The rows are joined before parsing
                    // because SQL Server splits a long FOR JSON result over several rows. For
                    // example, the rows [{"Id":1}, and {"Id":2}] join into one array of two items.
                    using (SqlDataReader rdr = await command.ExecuteReaderAsync())
                    {
                        StringBuilder sb = new StringBuilder();
                        while (await rdr.ReadAsync())
                        {
                            sb.Append(rdr.GetString(0));
                        }
                        if (sb.Length > 0)
                        {
                            // Deserialize can still return null if the joined text is the JSON
                            // literal null.
                            return JsonSerializer.Deserialize<List<T>>(sb.ToString(), _jsonSerializerOptions);
                        }
                        // No rows give an empty list rather than null.
                        return Enumerable.Empty<T>().ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Single-object form of ExecuteListQueryAsync: the joined JSON text is parsed as one T
        /// instead of a list.
        /// </summary>
        public async Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[]? parameters) where T : new()
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = await command.ExecuteReaderAsync())
                    {
                        StringBuilder sb = new StringBuilder();
                        while (await rdr.ReadAsync())
                        {
                            sb.Append(rdr.GetString(0));
                        }
                        if (sb.Length > 0)
                        {
                            return JsonSerializer.Deserialize<T>(sb.ToString(), _jsonSerializerOptions);
                        }
                        // No rows return default(T), which is null for reference types despite the
                        // new() constraint.
                        return default;
                    }
                }
            }
        }

        /// <summary>
        /// Blocking twin of ExecuteQueryAsync, with the same row joining and the same empty-result
        /// rule.
        /// </summary>
        public T ExecuteQuery<T>(string query, params SqlParameter[]? parameters) where T : new()
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = command.ExecuteReader())
                    {
                        StringBuilder sb = new StringBuilder();
                        while (rdr.Read())
                        {
                            sb.Append(rdr.GetString(0));
                        }
                        if (sb.Length > 0)
                        {
                            return JsonSerializer.Deserialize<T>(sb.ToString(), _jsonSerializerOptions);
                        }
                        return default;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new connection and returns it open. The caller owns it and must dispose it, as
        /// every method here does with using. Being virtual, a subclass can change how connections
        /// are made.
        /// </summary>
        public virtual SqlConnection GetOpenConnection()
        {
            SqlConnection connection = new SqlConnection(_dynamicConnectionStringProvider.GetConnectionString());
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                // sp_set_session_context stores each value for the life of the session, where SQL
                // can read it back with SESSION_CONTEXT(N'TENANTID') or
                // SESSION_CONTEXT(N'OrganisationHierarchy'). Because this runs on every open,
                // every command sent through this class carries the current request's values.
                command.CommandText = @"
EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;
EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;
";
                command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
                command.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {
                    // The caller never receives the connection when stamping fails, so it is
                    // disposed here before the exception is rethrown; otherwise it would stay
                    // open.
                    connection.Dispose();
                    throw;
                }
            }
            return connection;
        }

        /// <summary>
        /// Async twin of GetOpenConnection: the connection string is also fetched asynchronously,
        /// and the same dispose-on-failure rule applies.
        /// </summary>
        public virtual async Task<SqlConnection> GetOpenConnectionAsync()
        {
            string connectionString = await _dynamicConnectionStringProvider.GetConnectionStringAsync();
            SqlConnection connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;
EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;
";
                command.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
                command.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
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

        public async Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    var result = await command.ExecuteScalarAsync();
                    // An SQL NULL becomes default(T), e.g. 0 for int. A null result, as when no
                    // row comes back, is cast as it is.
                    return result is DBNull ? default! : (T)result!;
                }
            }
        }
        /// <summary>
        /// Blocking twin of ExecuteScalarAsync, with the same NULL mapping.
        /// </summary>
        public T ExecuteScalar<T>(string query, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    var result = command.ExecuteScalar();
                    return result is DBNull ? default! : (T)result!;
                }
            }
        }
       

        /// <summary>
        /// Stored-procedure form of ExecuteListQueryAsync: the same joining of first-column JSON
        /// text, and an empty list when there are no rows.
        /// </summary>
        public async Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters) where T : new()
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = await command.ExecuteReaderAsync())
                    {
                        StringBuilder sb = new StringBuilder();
                        while (await rdr.ReadAsync())
                        {
                            sb.Append(rdr.GetString(0));
                        }
                        if (sb.Length > 0)
                        {
                            return JsonSerializer.Deserialize<List<T>>(sb.ToString(), _jsonSerializerOptions);
                        }
                        return Enumerable.Empty<T>().ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Blocking twin of ExecuteListQueryStoredProcedureAsync, with the same joining and
        /// empty-list rules.
        /// </summary>
        public List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters) where T : new()
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = command.ExecuteReader())
                    {
                        StringBuilder sb = new StringBuilder();
                        while (rdr.Read())
                        {
                            sb.Append(rdr.GetString(0));
                        }
                        if (sb.Length > 0)
                        {
                            return JsonSerializer.Deserialize<List<T>>(sb.ToString(), _jsonSerializerOptions);
                        }
                        return Enumerable.Empty<T>().ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the JSON readers, each row adds one element: the first column's value cast
        /// directly to T. Three rows of ints give a List&lt;int&gt; of three. The cast needs an
        /// exact type match, and a NULL column arrives as DBNull.
        /// </summary>
        public async Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = await GetOpenConnectionAsync())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = await command.ExecuteReaderAsync())
                    {
                        List<T> result = new List<T>();
                        while (await rdr.ReadAsync())
                        {
                            result.Add((T)rdr.GetValue(0));
                        }
                        return result;
                    }
                }
            }
        }
        /// <summary>
        /// Blocking twin of ExecuteListScalarQueryStoredProcedureAsync, with the same per-row cast.
        /// </summary>
        public List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters)
        {
            using (SqlConnection connection = GetOpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataReader rdr = command.ExecuteReader())
                    {
                        List<T> result = new List<T>();
                        while (rdr.Read())
                        {
                            result.Add((T)rdr.GetValue(0));
                        }
                        return result;
                    }
                }
            }
        }
    }
}
