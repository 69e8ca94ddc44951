/*
 * Adds a non-nullable boolean Attivo column to dbo.Prodottoes on upgrade, and Down drops it along
 * with any stored values.
 */
namespace Quanovex.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class attivo : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Prodottoes", "Attivo", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Prodottoes", "Attivo");
        }
    }
}
