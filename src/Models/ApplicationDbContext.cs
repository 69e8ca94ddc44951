/*
 * Entity Framework 6 context on the connection string "DefaultConnection" that adds the site's
 * tables to the identity users and roles of its base class.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using QuanoVex.Models;
using System.Data.Entity;

namespace Quanovex.Models
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext() : base("DefaultConnection")
        {
        }

        public DbSet<Prodotto> Prodotto { get; set; }
        public DbSet<Ordine> Ordine { get; set; }
        public DbSet<Dettaglio> Dettaglio { get; set; }
        public DbSet<ArticoloBlog> ArticoloBlog { get; set; }
        public DbSet<Newsletter> Newsletter { get; set; }
        public DbSet<Referral> Referral { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Makes the user link of a Referral an optional one-to-one link held in the Referrals
            // column ApplicationUser_Id, the column the tests join on; the scalar
            // ApplicationUserId property is mapped apart from this link.
            modelBuilder.Entity<Referral>()
                .HasOptional(r => r.ApplicationUser)
                .WithOptionalDependent(u => u.Referral)
                .Map(m => m.MapKey("ApplicationUser_Id"));
        }
    }
}
