/*
 * Checks that a file stored through the storage service reads back byte for byte under an id that
 * starts with the given prefix, and that an unknown id fails with a 404 request error.
 */
using System.Text;
using Administration.Data.Contracts;
using Azure;
using Microsoft.AspNetCore.Http;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

// Needs Azurite, its container `files` and the sign-in stand-in: bash stubs/Azurite/start.sh, then
// source .ci/work/env.sh.
public class StorageTests
{
    [Fact]
    public async Task StoredFileComesBackByItsIdAndAnUnknownIdFails()
    {
        var endpoint = Environment.GetEnvironmentVariable("AZURE_STORAGE_ENDPOINT")
            ?? throw new InvalidOperationException("AZURE_STORAGE_ENDPOINT is not set: run stubs/Azurite/start.sh and source its env.sh");
        // The endpoint and container name are added to the configuration that Joined builds.
        var storage = Joined(settings: new() { ["AzureStorage:AzureStorageEndpoint"] = endpoint, ["AzureStorage:ConfigBlobContainerName"] = "files" })
            .Get<IAzureStorageService>();
        // The content mixes CSV text with escaped non-ASCII and null characters, and the later
        // assertion compares raw bytes.
        var bytes = Encoding.UTF8.GetBytes("Name,Email\nAnn,ann@example.org\n\u00e9\u0000\u00ff");

        var id = await storage.StoreFileAsync(new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "users.csv"), "imports/tenant1");

        // Only the prefix and hyphen are checked, since the rest of the id is chosen by the
        // service.
        Assert.StartsWith("imports/tenant1-", id);
        // The cast assumes the service returns its content as a MemoryStream.
        Assert.Equal(bytes, ((MemoryStream)(await storage.GetFileByIdAsync(id))!).ToArray());
        Assert.Equal(404, (await Assert.ThrowsAsync<RequestFailedException>(() => storage.GetFileByIdAsync("imports/unknown"))).Status);
    }
}
