using Microsoft.EntityFrameworkCore.Migrations;
using VELVERO.BrameLia.Common.EntityFramework.Migrations;
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace VELVERO.BrameLia.Domain.Migrations
{
    public partial class CreateDb: MigrationBase
    {
    }
}
