/*
 * Fetches from or sends to a remote system's API using an auth token and optional content, and
 * returns a string.
 */
using System.Threading.Tasks;

namespace Administration.Data.Contracts;

public interface IDataClient
{
    Task<string> FetchAsync(string systemUrl, string apiUrl, string authToken, string content = "");
    Task<string> SendAsync(string systemUrl, string apiUrl, string authToken, string content = "");
}
