/*
 * Adds an optional ReferralCode string column to dbo.Ordines, and Down removes it along with any
 * codes stored there.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class referral_id : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ordines", "ReferralCode", c => c.String());
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ordines", "ReferralCode");
        }
    }
}
