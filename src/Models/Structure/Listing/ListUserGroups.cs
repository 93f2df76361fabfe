/*
 * Link row tying one user to one group within a tenant, with navigations to both ends and the
 * row's language code in a fixed char(5) column.
 */
using Administration.Data.Models.Structure;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListUserGroups
    {
        public Guid TenantId { get; set; }
        
        public Guid UserId { get; set; }
        
        public Guid GroupId { get; set; }

        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }
        
        public virtual ListUser User { get; set; }
        
        public virtual ListGroup Group { get; set; }
    }
}
