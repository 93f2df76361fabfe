/*
 * Listing shape of a group in one language, with its custom properties contained and its user
 * links as a navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.OData.ModelBuilder;

namespace Administration.Data.Models.Structure.Listing
{
    /// <summary>
    /// One row per group and language; TenantId, GroupId and Language together form its OData key,
    /// as the example host sets it.
    /// </summary>
    public class ListGroup
    {
        public Guid TenantId { get; set; }

        public Guid GroupId { get; set; }

        public Guid OrganisationId { get; set; }

        public Guid? GroupTypeId { get; set; }

        /// <summary>
        /// char(5) fits tags of five characters such as "en-GB", and the StringLength check rejects
        /// longer ones.
        /// </summary>
        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public string Name { get; set; }

        public string? Description { get; set; }

        public string? Reference { get; set; }

        public string? SystemId { get; set; }

        /// <summary>
        /// Nullable here, although Group's dates are not.
        /// </summary>
        public DateTimeOffset? StartDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }

        public bool Archived { get; set; }

        /// <summary>
        /// [Contained] makes these properties reachable in OData only through their group, with no
        /// entity set of their own.
        /// </summary>
        [Contained]
        public virtual IList<SimpleGroupCustomProperty> CustomProperties { get; set; }

        public virtual IList<ListUserGroups> Users { get; set; }
    }
}
