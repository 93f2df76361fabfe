/*
 * Custom property owned by an organisation listing, where OrganisationId and the Organisation
 * navigation tie each value back to its owner.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned()]
    public class SimpleOrganisationCustomProperty : SimpleCustomProperty
    {
        public Guid OrganisationId { get; set; }
        
        public virtual ListOrganisation Organisation { get; set; }
    }
}
