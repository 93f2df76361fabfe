/*
 * A kind of group, named per language, within one organisation.
 */
namespace Administration.Data.Models.Structure;

public class GroupType
{
    public Guid GroupTypeId { get; set; }

    public Guid OrganisationId { get; set; }

    public TranslatedProperty Name { get; set; }
}
