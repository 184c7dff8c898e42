using VELVERO.BrameLia.Common.EntityFramework.Migrations;

namespace VELVERO.BrameLia.Domain.Migrations
{
    public partial class CreateDb : MigrationBase   
    {
    }
}
