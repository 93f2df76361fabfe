/*
 * Listing shape of a user, holding identity, role and organisation keys, display fields and the
 * names of its role and organisation. Custom properties and group memberships are contained
 * navigations. GroupCount is a separate stored number that is not derived from Groups here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Models.Structure;
using Microsoft.OData.ModelBuilder;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListUser
    {
        public Guid TenantId { get; set; }

        public Guid UserId { get; set; }
        
        /// <summary>
        /// Nullable, unlike the other keys, so a listed user may carry no status.
        /// </summary>
        public Guid? UserStatusId { get; set; }
        
        public Guid OrganisationId { get; set; }
        
        public Guid RoleId { get; set; }
        
        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }
        
        public bool Verified { get; set; }
        
        public bool Archived { get; set; }
        
        public string ProfileImagePath { get; set; }
        
        public string FirstName { get; set; }
        
        public string LastName { get; set; }
        
        public string DisplayName { get; set; }
        
        public string Reference { get; set; }
        
        public string ExternalIdentifier { get; set; }

        public string Email { get; set; }
        
        public string RoleName { get; set; }
        
        public string OrganisationName { get; set; }
        
        public DateTimeOffset? DateCreated { get; set; }
        
        public DateTimeOffset? DateUpdated { get; set; }
        [Contained]
        public virtual IList<SimpleUserCustomProperty> CustomProperties { get; set; }
        /// <summary>
        /// Each entry is a link row carrying both ids, and the group itself is reached through that
        /// row's Group navigation.
        /// </summary>
        [Contained]
        public virtual IList<ListUserGroups> Groups { get; set; }
        /// <summary>
        /// Not marked Contained, so OData treats it as an ordinary navigation to an organisation
        /// listing that exists in its own right.
        /// </summary>
        public virtual ListOrganisation Organisation { get; set; }
        public int GroupCount { get; set; }
    }
}
