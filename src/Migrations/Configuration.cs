/*
 * Configures EF6 migrations for ApplicationDbContext with automatic migrations off and a Seed that
 * adds no data.
 */
namespace Quanovex.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using Quanovex.Models;
    
    internal sealed class Configuration : DbMigrationsConfiguration<Quanovex.Models.ApplicationDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            // Stored in the migration history table to mark which rows belong to this context.
            ContextKey = "Quanovex.Models.ApplicationDbContext";
        }

        protected override void Seed(Quanovex.Models.ApplicationDbContext context)
        {
        }
    }
}
