namespace Quanovex.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class referral_fix2 : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(referral_fix2));
        
        string IMigrationMetadata.Id
        {
            get { return "202505192143159_referral_fix2"; }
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
