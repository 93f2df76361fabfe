/*
 * Supplies the connection string in sync and async form, and the context factory calls the sync
 * one before opening.
 */
namespace Administration.Data.Contracts;

/// <summary>
/// Interface for providing dynamic connection strings.
/// </summary>
public interface IDynamicConnectionStringProvider
{
    string GetConnectionString();

    Task<string> GetConnectionStringAsync();
}
