namespace Quanovex.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class checkbox_gestito : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(checkbox_gestito));
        
        string IMigrationMetadata.Id
        {
            get { return "202506152259240_checkbox_gestito"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
