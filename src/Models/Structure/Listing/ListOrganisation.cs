/*
 * Read-only listing shape of an organisation for OData queries, holding its core columns, its
 * custom properties and users as navigations, and a set of counts. The counts are plain settable
 * integers, so nothing in this class keeps them in step with the Users or CustomProperties lists.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Models.Structure;
using Microsoft.OData.ModelBuilder;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListOrganisation
    {
        public Guid TenantId { get; set; }

        public Guid OrganisationId { get; set; }

        public string OrganisationHierarchy { get; set; }
        
        /// <summary>
        /// A fixed-width char(5) column, so SQL Server pads shorter codes with trailing spaces:
        /// "en" reads back as "en   ".
        /// </summary>
        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }
        
        public string Name { get; set; }
        
        public string SystemId { get; set; }

        public bool Archived { get; set; }
        
        public string Reference { get; set; }

        public DateTimeOffset? DateCreated { get; set; }
        
        public DateTimeOffset? DateUpdated { get; set; }
        /// <summary>
        /// Contained makes OData reach these properties only through their parent organisation,
        /// never as an entity set of their own.
        /// </summary>
        [Contained]
        public virtual IList<SimpleOrganisationCustomProperty> CustomProperties { get; set; }
        public virtual IList<ListUser>Users  { get; set; }
        public int UserCount { get; set; }
        public int GroupCount { get; set; }
        public int RoleCount { get; set; }
        public int GroupTypeCount { get; set; }        
        public int OrganisationCustomPropertiesCount { get; set; }
        public int GroupCustomPropertiesCount { get; set; }
        public int UserCustomPropertiesCount { get; set; }        

        [StringLength(10)]
        public string ShortName { get; set; }
    }
    
}
