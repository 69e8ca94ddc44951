namespace Quanovex.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class rateale : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(rateale));
        
        string IMigrationMetadata.Id
        {
            get { return "202506161849072_rateale"; }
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
