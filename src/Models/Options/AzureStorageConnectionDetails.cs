namespace Administration.Data.Models.Options
{
    /// <summary>
    /// Connection details for the Azure storage account.
    /// </summary>
    public class AzureStorageConnectionDetails
    {
        /// <summary>
        /// Connection string for the storage account.
        /// </summary>
        public string? AzureStorageEndpoint { get; set; }

        /// <summary>
        /// Name of the container containing the config files.
        /// </summary>
        public string? ConfigBlobContainerName { get; set; }
    }
}
