/*
 * One spreadsheet row of a group import, holding the entered name, description, dates,
 * organisation and group type, plus ids filled in by lookup. Validation attributes turn each
 * broken rule into a per-row error message.
 */
using System.ComponentModel.DataAnnotations;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO;

/// <summary>
/// Record for importing group from CSV
/// </summary>
public class GroupRecord : IImportRecord
{
    /// <summary>
    /// Name of the group, Mandatory, max length 100
    /// </summary>
    [Required(ErrorMessage = "Name is required.")]
    [TranslatedStringLength(100, ErrorMessage = "Name cannot exceed 100 characters.")]
    public TranslatedProperty Name { get; set; }
    
    /// <summary>
    /// Description of the group
    /// </summary>
    [TranslatedStringLength(500, ErrorMessage = "Description cannot exceed 500 characters.")]
    public TranslatedProperty Description { get; set; }
    
    /// <summary>
    /// Start date of the group, must be of valid date format
    /// </summary>
    [DataType(DataType.Date, ErrorMessage = "Invalid Start Date format.")]
    public DateTimeOffset StartDate { get; set; }
    
    /// <summary>
    /// End date of the group, must be of valid date format, and must be greater than the start date
    /// </summary>
    [DataType(DataType.Date, ErrorMessage = "Invalid End Date format.")]
    [DateGreaterThan("StartDate", ErrorMessage = "End Date must be greater than Start Date.")]
    public DateTimeOffset EndDate { get; set; }

    /// <summary>
    /// OrgReference and OrgSystemId are both required, but GetOrganisationSystemId hands back only
    /// the system id.
    /// </summary>
    [Required(ErrorMessage = "Organisation Reference is required.")]
    public string OrgReference { get; set; }

    [Required(ErrorMessage = "Organisation SystemId is required.")]
    public string OrgSystemId { get; set; }

    [Required(ErrorMessage = "Group Type name is required.")]
    public string GroupTypeName { get; set; }

    /// <summary>
    /// Nullable so that Required fails while the group type lookup has not set it, which reports
    /// the "Could not find Group Type" message.
    /// </summary>
    [Required(ErrorMessage = "Could not find Group Type")]
    [ExcelIgnore]
    public Guid? GroupTypeId { get; set; }

    /// <summary>
    /// Required never fails on a non-nullable Guid, because its default Guid.Empty is not null.
    /// NonEmptyGuid is what rejects a row whose organisation lookup left the value empty.
    /// </summary>
    [Required(ErrorMessage = "Could not find Organisation")]
    [NonEmptyGuid(ErrorMessage = "Organisation could not be found")]
    [ExcelIgnore]
    public Guid OrganisationId { get; set; }
    /// <summary>
    /// A public method with this signature implements the IImportRecord member and replaces the
    /// default that returns null.
    /// </summary>
    public string? GetOrganisationSystemId()
    {
        return OrgSystemId;
    }
}
