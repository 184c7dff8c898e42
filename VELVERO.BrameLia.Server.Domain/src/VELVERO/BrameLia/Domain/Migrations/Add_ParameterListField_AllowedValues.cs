/*
 * Adds a required AllowedValues text column to the dbo ParameterListFields table, and Down removes
 * it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Domain.Migrations
{
    public partial class Add_ParameterListField_AllowedValues : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The empty-string default gives rows that already exist a value, so the NOT NULL
            // column can be added to a filled table.
            migrationBuilder.AddColumn<string>(
                name: "AllowedValues",
                schema: "dbo",
                table: "ParameterListFields",
                nullable: false,
                defaultValue: "");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses every allowed value that was stored after Up ran.
            migrationBuilder.DropColumn(
                name: "AllowedValues",
                schema: "dbo",
                table: "ParameterListFields");
        }
    }
}
