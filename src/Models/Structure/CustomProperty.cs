/*
 * A named custom property with a data type, belonging to one organisation.
 */
namespace Administration.Data.Models.Structure;

public class CustomProperty
{
    public Guid CustomPropertyId { get; set; }

    public Guid OrganisationId { get; set; }

    public string PropertyName { get; set; }

    public string DataType { get; set; }
}
