/*
 * Adds a non-nullable Boolean column Gestito to dbo.Ordines, so existing orders start as false;
 * Down drops the column.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class checkbox_gestito : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ordines", "Gestito", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ordines", "Gestito");
        }
    }
}
