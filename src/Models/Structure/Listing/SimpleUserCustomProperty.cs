/*
 * Custom property owned by a user listing, linked back to its owner through UserId and the User
 * navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned()]
    public class SimpleUserCustomProperty : SimpleCustomProperty
    {
        public Guid UserId { get; set; }
        
        public virtual ListUser User { get; set; }
    }
}
