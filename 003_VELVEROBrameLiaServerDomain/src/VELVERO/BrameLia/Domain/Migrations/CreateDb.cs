using VELVERO.BrameLia.Common.EntityFramework.Migrations;
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Domain.Migrations
{
    [DbContext(typeof(DomainContext))]
    [Migration("20160901082503_CreateDb")]
    public partial class CreateDb: MigrationBase
    {
        private const string MIGRATION_ID = "20160901082503_CreateDb";
    }
}
