/*
 * A user of one organisation with one role, holding translated first and last names, an email,
 * optional identifiers, and verified and archived flags.
 */
namespace Administration.Data.Models.Structure;

public class User
{
    public Guid UserId { get; set; }

    public Guid OrganisationId { get; set; }

    public Guid RoleId { get; set; }

    public TranslatedProperty FirstName { get; set; }

    public TranslatedProperty LastName { get; set; }

    public string Email { get; set; }

    public string? Reference { get; set; }

    public string? ExternalIdentifier { get; set; }

    public bool Verified { get; set; }

    public bool Archived { get; set; }
}
