using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Administration.Data.Models.DTO;

namespace Administration.Data.Contracts;

/// <summary>
/// Interface for Import Export Service
/// </summary>
public interface IImportExportService
{
    /// <summary>
    /// Validate the records
    /// </summary>
    /// <param name="stream">Stream of file containing the records</param>
    /// <param name="tenantId">TenantId of the tenant</param>
    /// <typeparam name="T">Type of the import record -> UserRecord or GroupRecord</typeparam>
    /// <returns>List of Validation Results containing the original record and errors</returns>
    public Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new();

    /// <summary> 
    /// Import the records after validation
    /// </summary>
    /// <param name="importObjects">List of records to import</param>
    /// <param name="tenantId">TenantId of the tenant</param>
    /// <typeparam name="T">Type of the import record -> UserRecord or GroupRecord</typeparam>
    /// <returns>List of Import Messages containing info about the imported records</returns>
    public Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord;

    /// <summary>
    /// Create Excel template for records of template type
    /// </summary>
    /// <param name="tenantId">TenantId of the tenant</param>
    /// <typeparam name="T">Type of the template -> UserRecord or GroupRecord</typeparam>
    /// <returns>Excel template as a byte array</returns>
    Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new();
}
