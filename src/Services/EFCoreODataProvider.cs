/*
 * Maps the listing views for users, groups and organisations into an EF Core model that queries
 * can be composed against. Each entity reads from a dbo view and is keyed by tenant, its own id
 * and language, so one record appears once per language. Custom properties are owned collections,
 * each read from its own view and keyed additionally by property name. Users and groups are linked
 * through a user-group listing entity, and organisations are linked to their users.
 */
using Administration.Data.Models.Structure.Listing;
using Administration.Data.Utility;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class EFCoreODataProvider : DbContext
    {
        public EFCoreODataProvider(DbContextOptions options) : base(options) { }


        public DbSet<ListUser> Users { get; set; }

        public DbSet<ListGroup> Groups { get; set; }

        public DbSet<ListOrganisation> Organisations { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ListUser>(e =>
            {
                e.ToView("UsersListing", "dbo");
                // Language is part of the key, so every foreign key below also carries it; a
                // related row matches only in the same tenant and language.
                e.HasKey(x => new { x.TenantId, x.UserId, x.Language });
                e.OwnsMany(x => x.CustomProperties, a =>
                {
                    a.WithOwner(y => y.User).HasForeignKey(x => new { x.TenantId, x.UserId, x.Language });
                    // PropertyName completes the key, so each property name is expected at most
                    // once per user and language.
                    a.HasKey(x => new { x.TenantId, x.UserId, x.Language, x.PropertyName });
                    a.ToView("UserPropertiesListing", "dbo");
                });
                // The related rows carry the user's tenant, id and language as their foreign key.
                e.HasMany(x => x.Groups).WithOne(x => x.User).HasForeignKey(x => new { x.TenantId, x.UserId, x.Language });
            });
            modelBuilder.Entity<ListGroup>(e =>
            {
                e.ToView("GroupsListing", "dbo");
                e.HasKey(x => new { x.TenantId, x.GroupId, x.Language });
                e.OwnsMany(x => x.CustomProperties, a =>
                {
                    a.WithOwner(y => y.Group).HasForeignKey(x => new { x.TenantId, x.GroupId, x.Language });
                    a.HasKey(x => new { x.TenantId, x.GroupId, x.Language, x.PropertyName });
                    a.ToView("GroupPropertiesListing", "dbo");
                });
                e.HasMany(x => x.Users).WithOne(x => x.Group).HasForeignKey(x => new { x.TenantId, x.GroupId, x.Language });
            });
            // The join view is keyed on both ids plus language. It has no DbSet here, so it is
            // reached through the user and group navigations.
            modelBuilder.Entity<ListUserGroups>(e =>
            {
                e.HasKey(x => new { x.TenantId, x.UserId, x.GroupId, x.Language });
                e.ToView("UserGroupsListing", "dbo");
            });
            modelBuilder.Entity<ListOrganisation>(e =>
            {
                e.ToView("OrganisationsListing", "dbo");
                e.HasKey(x => new { x.TenantId, x.OrganisationId, x.Language });
                e.OwnsMany(x => x.CustomProperties, a =>
                {
                    a.WithOwner(y => y.Organisation).HasForeignKey(x => new { x.TenantId, x.OrganisationId, x.Language });
                    a.HasKey(x => new { x.TenantId, x.OrganisationId, x.Language, x.PropertyName });
                    a.ToView("OrganisationPropertiesListing", "dbo");
                });
                e.HasMany(x => x.Users).WithOne(x => x.Organisation).HasForeignKey(x => new { x.TenantId, x.OrganisationId, x.Language });
            });
        }
    }
}
