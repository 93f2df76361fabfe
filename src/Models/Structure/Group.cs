/*
 * A group of one organisation, with an optional group type, a translated name and description,
 * start and end dates, and archived and integrated flags; its custom properties and users are
 * nullable lists.
 */
namespace Administration.Data.Models.Structure;

public class Group
{
    public Guid GroupId { get; set; }

    public Guid OrganisationId { get; set; }

    public Guid? GroupTypeId { get; set; }

    public string? SystemId { get; set; }

    public string? Reference { get; set; }

    public TranslatedProperty Name { get; set; }

    public TranslatedProperty? Description { get; set; }

    public DateTimeOffset StartDate { get; set; }

    public DateTimeOffset EndDate { get; set; }

    public bool Archived { get; set; }

    public bool Integrated { get; set; }

    public List<CustomProperty>? CustomProperties { get; set; }

    public List<User>? Users { get; set; }
}
