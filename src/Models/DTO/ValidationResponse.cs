using System.Collections.Generic;

namespace Administration.Data.Models.DTO;

/// <summary>
/// Represents the validation response
/// </summary>
public class ValidationResponse<T>
{
    /// <summary>
    /// List of generic validation results
    /// </summary>
    public List<ValidationResult<T>> ValidationResults { get; set; }

    /// <summary>
    /// File ID of the file in the cache store
    /// </summary>
    public string FileId { get; set; }
}
