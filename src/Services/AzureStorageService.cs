/*
 * Stores uploaded files as blobs in one configured container and reads them back as in-memory
 * streams. The constructor builds the container client once from the endpoint and container name
 * in the options, authenticating with DefaultAzureCredential, and both methods reuse that client.
 * StoreFileAsync returns the generated blob name, which is the id GetFileByIdAsync expects. Both
 * methods log a failure and rethrow it to the caller.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Azure.Identity;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Administration.Data.Services
{
    public class AzureStorageService : IAzureStorageService
    {
        private readonly BlobContainerClient _containerClient;
        private readonly ILogger _logger;

        public AzureStorageService(ILogger<AzureStorageService> log, IOptions<AzureStorageConnectionDetails> azureStorageConnectionDetailsOptions)
        {
            var storageDetails = azureStorageConnectionDetailsOptions.Value;

            var containerUrl = $"{storageDetails.AzureStorageEndpoint}/{storageDetails.ConfigBlobContainerName}";
            var credential = new DefaultAzureCredential(false);
            _containerClient = new BlobContainerClient(new Uri(containerUrl), credential);
            _logger = log;
        }

        public async Task<string> StoreFileAsync(IFormFile file, string location)
        {
            try
            {
                // A new GUID is appended to the location, so repeated uploads to the same location
                // become separate blobs; for example, location "reports" gives a name of the form
                // "reports-<guid>".
                var blobClient = _containerClient.GetBlobClient(location + "-" + Guid.NewGuid());
                using var stream = file.OpenReadStream();
                await blobClient.UploadAsync(stream);
                return blobClient.Name;                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error storing file to Azure Blob Storage");
                throw;
            }
        }

        public async Task<Stream> GetFileByIdAsync(string fileId)
        {
            try
            {
                var blobClient = _containerClient.GetBlobClient(fileId);
                var stream = new MemoryStream();
                await blobClient.DownloadToAsync(stream);
                // The download leaves the position at the end, so it is rewound for the caller to
                // read from the start; the caller owns the returned stream and must dispose of it.
                stream.Position = 0;
                return stream;                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving file from Azure Blob Storage");
                throw;
            }
        }
	}
}
