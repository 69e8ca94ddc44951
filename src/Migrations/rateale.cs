/*
 * Adds five columns to dbo.Ordines: the flags PagamentoRateale and CompletamentePagato, a nullable
 * unbounded string StripeSubscriptionId, and the counters RataCorrente and TotaleRate. Down drops
 * them in reverse order of creation.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class rateale : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ordines", "PagamentoRateale", c => c.Boolean(nullable: false));
            AddColumn("dbo.Ordines", "CompletamentePagato", c => c.Boolean(nullable: false));
            AddColumn("dbo.Ordines", "StripeSubscriptionId", c => c.String());
            // Both counters are non-nullable ints, so every existing order starts with 0 for each,
            // and likewise false for the two flags.
            AddColumn("dbo.Ordines", "RataCorrente", c => c.Int(nullable: false));
            AddColumn("dbo.Ordines", "TotaleRate", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ordines", "TotaleRate");
            DropColumn("dbo.Ordines", "RataCorrente");
            DropColumn("dbo.Ordines", "StripeSubscriptionId");
            DropColumn("dbo.Ordines", "CompletamentePagato");
            DropColumn("dbo.Ordines", "PagamentoRateale");
        }
    }
}
