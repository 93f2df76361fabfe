namespace Administration.Data.Models.Structure;

public class Organisation
{
    public Guid OrganisationId { get; set; }

    public Guid? ParentId { get; set; }

    /// <summary>
    /// The organisation's place in the tree as a path such as "/1/3/".
    /// </summary>
    public string? OrganisationHierarchy { get; set; }

    public TranslatedProperty Name { get; set; }

    public string? SystemId { get; set; }

    public string? Reference { get; set; }

    public string? ShortName { get; set; }

    public bool Archived { get; set; }
}
