/*
 * One spreadsheet row of a user import, holding names, email, organisation and role entered as
 * text, an optional group with its role, and ids that the import fills in. Required attributes
 * produce the per-row messages. The two getters let shared import code pull out the system ids it
 * has to look up.
 */
using Administration.Data.Contracts;
using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO;

/// <summary>
/// Record for importing user from CSV
/// </summary>
public class UserRecord : IImportRecord
{
    /// <summary>
    /// First name of the user, Mandatory
    /// </summary>
    [Required(ErrorMessage = "First name is required.")]
    public TranslatedProperty FirstName { get; set; }

    /// <summary>
    /// Last name of the user, Mandatory
    /// </summary>
    [Required(ErrorMessage = "Last name is required.")]
    public TranslatedProperty LastName { get; set; }

    /// <summary>
    /// Email of the user, Mandatory
    /// </summary>
    [Required(ErrorMessage = "Email is required.")]
    public string Email { get; set; }

    /// <summary>
    /// OrgSystemId of the user, Mandatory
    /// </summary>
    [Required(ErrorMessage = "Organisation System Id is required.")]
    public string OrgSystemId { get; set; }

    /// <summary>
    /// Organisation Role of the user, Mandatory
    /// </summary>
    [Required(ErrorMessage = "Organisation Role is required.")]
    public string OrganisationRole { get; set; }

    /// <summary>
    /// GroupSystemId of the user, Optional
    /// </summary>
    public string GroupSystemId { get; set; }

    /// <summary>
    /// Group Role of the user, Mandatory when is set GroupSystemId
    /// </summary>
    public string GroupRole { get; set; }

    /// <summary>
    /// GroupId of the user, this will be populated by the import process
    /// </summary>
    public Guid? GroupId { get; set; }

    /// <summary>
    /// GroupRoleId of the user, this will be populated by the import process
    /// </summary>
    public Guid? GroupRoleId { get; set; }
    
    /// <summary>
    /// Organisation Id of the user, this will be populated by the import process; NonEmptyGuid
    /// rejects a row whose lookup left it empty, which Required on a Guid never does
    /// </summary>
    [Required]
    [NonEmptyGuid]
    public Guid OrganisationId { get; set; }
    
    /// <summary>
    /// Role Id of the user, this will be populated by the import process
    /// </summary>
    [Required]
    [NonEmptyGuid]
    public Guid RoleId { get; set; }
    /// <summary>
    /// Implements the IImportRecord member, replacing its null default with the entered
    /// organisation system id.
    /// </summary>
    public string? GetOrganisationSystemId()
    {
        return OrgSystemId;
    }
    /// <summary>
    /// Returns the entered group system id, which may be null or empty because the group is
    /// optional.
    /// </summary>
    public string? GetGroupSystemId()
    {
        return GroupSystemId;
    }
}
