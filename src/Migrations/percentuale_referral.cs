/*
 * Adds a nullable decimal(18,2) column PercentualeReferral to dbo.AspNetUsers, so existing users
 * get null and values keep two decimals; Down drops it.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class percentuale_referral : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.AspNetUsers", "PercentualeReferral", c => c.Decimal(precision: 18, scale: 2));
        }
        
        public override void Down()
        {
            DropColumn("dbo.AspNetUsers", "PercentualeReferral");
        }
    }
}
