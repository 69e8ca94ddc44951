/*
 * Adds a nullable SDI string column to the dbo.AspNetUsers identity table, and Down drops it and
 * its stored values.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class sdi : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.AspNetUsers", "SDI", c => c.String());
        }
        
        public override void Down()
        {
            DropColumn("dbo.AspNetUsers", "SDI");
        }
    }
}
