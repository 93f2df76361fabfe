/*
 * Custom property owned by a group listing, tied back to it by GroupId.
 */
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned()]
    public class SimpleGroupCustomProperty : SimpleCustomProperty
    {
        public Guid GroupId { get; set; }
        
        public virtual ListGroup Group { get; set; }
    }
}
