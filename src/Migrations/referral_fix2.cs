/*
 * Moves the primary key of dbo.Referrals off the user column onto a new Guid ReferralId, renames
 * that user column to ApplicationUser_Id and lets it hold null, and adds a nullable Guid
 * ReferralId to dbo.AspNetUsers. Down undoes each step in reverse order.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class referral_fix2 : DbMigration
    {
        public override void Up()
        {
            DropIndex("dbo.Referrals", new[] { "ApplicationUserId" });
            RenameColumn(table: "dbo.Referrals", name: "ApplicationUserId", newName: "ApplicationUser_Id");
            DropPrimaryKey("dbo.Referrals");
            AddColumn("dbo.AspNetUsers", "ReferralId", c => c.Guid());
            AddColumn("dbo.Referrals", "ReferralId", c => c.Guid(nullable: false));
            // Runs only after the old key is dropped, because a primary key column cannot be made
            // nullable; the index is rebuilt afterwards since SQL Server rejects altering an
            // indexed column.
            AlterColumn("dbo.Referrals", "ApplicationUser_Id", c => c.String(maxLength: 128));
            AddPrimaryKey("dbo.Referrals", "ReferralId");
            CreateIndex("dbo.Referrals", "ApplicationUser_Id");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Referrals", new[] { "ApplicationUser_Id" });
            DropPrimaryKey("dbo.Referrals");
            // Made NOT NULL again before it becomes the primary key once more.
            AlterColumn("dbo.Referrals", "ApplicationUser_Id", c => c.String(nullable: false, maxLength: 128));
            DropColumn("dbo.Referrals", "ReferralId");
            DropColumn("dbo.AspNetUsers", "ReferralId");
            // The key returns to the column once it has its old name back.
            RenameColumn(table: "dbo.Referrals", name: "ApplicationUser_Id", newName: "ApplicationUserId");
            AddPrimaryKey("dbo.Referrals", "ApplicationUserId");
            CreateIndex("dbo.Referrals", "ApplicationUserId");
        }
    }
}
