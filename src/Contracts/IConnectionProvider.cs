/*
 * Raw SQL access outside EF Core, mostly in sync and async pairs. The open-connection getters hand
 * out a SqlConnection. The Execute methods run plain query text or, in the StoredProcedure
 * variants, a named procedure, each with optional parameters. Methods constrained to new() map
 * rows onto T, while the scalar ones return single values or, in the ListScalar variants, one
 * value per row.
 */
using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;

public interface IConnectionProvider
{
    SqlConnection GetOpenConnection();

    Task<SqlConnection> GetOpenConnectionAsync();

    Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[]? parameters) where T : new();

    T? ExecuteQuery<T>(string query, params SqlParameter[]? parameters) where T : new();

    Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[]? parameters) where T : new();

    Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[]? parameters);

    T? ExecuteScalar<T>(string query, params SqlParameter[]? parameters);

    Task ExecuteNonQueryAsync(string query, params SqlParameter[]? parameters);

    Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[]? parameters);

    void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[]? parameters);

    Task<T?> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters);

    T? ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters);

    /// <summary>
    /// Both the list and its items are nullable in these stored procedure variants, so callers
    /// check both.
    /// </summary>
    Task<List<T?>?> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters)
        where T : new();

    List<T?>? ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters)
        where T : new();
    
    Task<List<T?>?> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[]? parameters);

    List<T?>? ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[]? parameters);
}
