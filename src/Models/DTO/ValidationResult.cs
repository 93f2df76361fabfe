/*
 * Pairs one parsed import row with its error messages.
 */
namespace Administration.Data.Models.DTO;

public class ValidationResult<T>
{
    public T? ImportObject { get; set; }
    public List<string> ValidationErrors { get; set; }
    /// <summary>
    /// True only when the list is empty. ValidationErrors must be assigned first, because Any
    /// throws on a null list.
    /// </summary>
    public bool IsValid => !ValidationErrors.Any();
}
