/*
 * Creates dbo.Referrals, keyed by a Guid and tied to dbo.AspNetUsers through a required
 * ApplicationUser_Id foreign key, and adds a required DaPartner flag to dbo.Ordines. Down removes
 * all of it.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class referral : DbMigration
    {
        public override void Up()
        {
            // The table has two user columns: ApplicationUserId is a plain optional string, while
            // ApplicationUser_Id carries the foreign key and its index.
            CreateTable(
                "dbo.Referrals",
                c => new
                    {
                        ReferralId = c.Guid(nullable: false),
                        ApplicationUserId = c.String(),
                        Usato = c.Boolean(nullable: false),
                        DataAttivazione = c.DateTime(nullable: false),
                        DataUso = c.DateTime(),
                        CodicePromo = c.String(),
                        ApplicationUser_Id = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.ReferralId)
                .ForeignKey("dbo.AspNetUsers", t => t.ApplicationUser_Id)
                .Index(t => t.ApplicationUser_Id);
            
            AddColumn("dbo.Ordines", "DaPartner", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.Referrals", "ApplicationUser_Id", "dbo.AspNetUsers");
            DropIndex("dbo.Referrals", new[] { "ApplicationUser_Id" });
            DropColumn("dbo.Ordines", "DaPartner");
            // The table is dropped last, after its foreign key and index have been removed.
            DropTable("dbo.Referrals");
        }
    }
}
