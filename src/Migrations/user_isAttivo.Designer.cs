namespace Quanovex.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class user_isAttivo : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(user_isAttivo));
        
        string IMigrationMetadata.Id
        {
            get { return "202505192243227_user_isAttivo"; }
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
