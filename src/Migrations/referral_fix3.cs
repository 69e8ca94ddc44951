/*
 * Adds a nullable unbounded string column ApplicationUserId to dbo.Referrals beside
 * ApplicationUser_Id and drops ReferralId from dbo.AspNetUsers. Down brings ReferralId back as an
 * empty nullable Guid, not its old values.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class referral_fix3 : DbMigration
    {
        public override void Up()
        {
            // Dropped here and rebuilt after the AlterColumn, because SQL Server will not alter an
            // indexed column.
            DropIndex("dbo.Referrals", new[] { "ApplicationUser_Id" });
            AddColumn("dbo.Referrals", "ApplicationUserId", c => c.String());
            AlterColumn("dbo.Referrals", "ApplicationUser_Id", c => c.String(maxLength: 128));
            CreateIndex("dbo.Referrals", "ApplicationUser_Id");
            DropColumn("dbo.AspNetUsers", "ReferralId");
        }
        
        public override void Down()
        {
            AddColumn("dbo.AspNetUsers", "ReferralId", c => c.Guid());
            DropIndex("dbo.Referrals", new[] { "ApplicationUser_Id" });
            AlterColumn("dbo.Referrals", "ApplicationUser_Id", c => c.String(nullable: false, maxLength: 128));
            DropColumn("dbo.Referrals", "ApplicationUserId");
            CreateIndex("dbo.Referrals", "ApplicationUser_Id");
        }
    }
}
