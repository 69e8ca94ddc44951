/*
 * Adds a non-nullable Boolean IsAttivo to dbo.AspNetUsers, so existing users start as false; Down
 * drops the column.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class user_isAttivo : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.AspNetUsers", "IsAttivo", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.AspNetUsers", "IsAttivo");
        }
    }
}
