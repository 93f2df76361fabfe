/*
 * A role of one organisation, with a translated name and its permissions.
 */
namespace Administration.Data.Models.Structure;

public class Role
{
    public Guid RoleId { get; set; }

    public Guid OrganisationId { get; set; }

    public TranslatedProperty Name { get; set; }

    public RolePermission Permissions { get; set; }
}
