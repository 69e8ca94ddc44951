namespace Quanovex.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class percentuale_referral : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(percentuale_referral));
        
        string IMigrationMetadata.Id
        {
            get { return "202505231724010_percentuale_referral"; }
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
