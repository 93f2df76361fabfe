/*
 * Stores an uploaded file under a location and returns an id, then reads the file back by that id
 * as a stream that may be null.
 */
using Microsoft.AspNetCore.Http;

namespace Administration.Data.Contracts;

public interface IAzureStorageService
{
    Task<string> StoreFileAsync(IFormFile file, string location);

    Task<Stream?> GetFileByIdAsync(string fileId);
}
