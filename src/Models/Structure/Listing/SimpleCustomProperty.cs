/*
 * Shared base for a named custom property value with its data type, language and default flag,
 * extended for groups, organisations and users.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Models.Structure.Listing
{
    /// <summary>
    /// Owned makes EF Core store it only as part of an owning entity, with no identity of its own.
    /// </summary>
    [Owned()]
    public class SimpleCustomProperty
    {
        public Guid TenantId { get; set; }
        
        public string? PropertyName { get; set; }
        
        public string? DataType { get; set; }

        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string? Language { get; set; }
        
        /// <summary>
        /// Kept as text whatever DataType names.
        /// </summary>
        public string? PropertyValue { get; set; }

        public bool Default { get; set; }
    }
    
}
