/*
 * A custom property that applies to one group type.
 */
namespace Administration.Data.Models.Structure;

public class GroupTypeCustomProperty : CustomProperty
{
    public Guid GroupTypeId { get; set; }
}
