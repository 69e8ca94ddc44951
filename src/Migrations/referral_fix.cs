/*
 * Makes the user id the primary key of dbo.Referrals, so each user can have at most one referral
 * row, and drops the Guid key. Down rebuilds the Guid-keyed layout.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class referral_fix : DbMigration
    {
        public override void Up()
        {
            // The old index and the plain string column go first, which frees the name
            // ApplicationUserId for the rename that follows.
            DropIndex("dbo.Referrals", new[] { "ApplicationUser_Id" });
            DropColumn("dbo.Referrals", "ApplicationUserId");
            RenameColumn(table: "dbo.Referrals", name: "ApplicationUser_Id", newName: "ApplicationUserId");
            DropPrimaryKey("dbo.Referrals");
            AlterColumn("dbo.Referrals", "ApplicationUserId", c => c.String(nullable: false, maxLength: 128));
            // This step fails if any user already has more than one referral row.
            AddPrimaryKey("dbo.Referrals", "ApplicationUserId");
            CreateIndex("dbo.Referrals", "ApplicationUserId");
            DropColumn("dbo.Referrals", "ReferralId");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Referrals", "ReferralId", c => c.Guid(nullable: false));
            DropIndex("dbo.Referrals", new[] { "ApplicationUserId" });
            DropPrimaryKey("dbo.Referrals");
            AlterColumn("dbo.Referrals", "ApplicationUserId", c => c.String(nullable: false, maxLength: 128));
            AddPrimaryKey("dbo.Referrals", "ReferralId");
            RenameColumn(table: "dbo.Referrals", name: "ApplicationUserId", newName: "ApplicationUser_Id");
            // The recreated string column starts out null, so its earlier values are not restored.
            AddColumn("dbo.Referrals", "ApplicationUserId", c => c.String());
            CreateIndex("dbo.Referrals", "ApplicationUser_Id");
        }
    }
}
