/*
 * Moves the database schema forward to issue tracking and back again. Up adds a required
 * IssueProcessing column to Tests, creates Issues before the two tables whose foreign keys point
 * at it, adds one index per foreign key column, and finally runs the AddRoleClaims script for this
 * migration. Down reverses that order: it undoes the script, drops the dependent tables before
 * Issues, and removes the column last. Both methods are synchronous, so the script calls block on
 * their tasks.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    public partial class IssueProcessing : Common.EntityFramework.Migrations.MigrationBase
    {
        /// <summary>
        /// Same string as the Migration attribute on this class; Up and Down both pass it to
        /// SqlScriptMigrator, so the undo names the same migration as the run.
        /// </summary>
        private const string MIGRATION_ID = "20200218145554_IssueProcessing";
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Tests rows receive 'DISABLED'; without a default, SQL Server rejects adding
            // a NOT NULL column to a table that already holds rows. The model maps it to
            // IssueProcessingString with the same default and limit.
            migrationBuilder.AddColumn<string>(
                name: "IssueProcessing",
                table: "Tests",
                maxLength: 100,
                nullable: false,
                schema: "dbo",
                defaultValue: "DISABLED");

            // Must exist before IssueHistoryItems and IssueTestResults, whose foreign keys
            // reference it. RowVersion is a SQL Server rowversion that the model marks as a
            // concurrency token, so saving an update from a stale copy of an issue fails instead
            // of overwriting it.
            migrationBuilder.CreateTable(
                name: "Issues",
                columns: table => new
                {
                    IssueId = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    AssignedToUserId = table.Column<string>(nullable: true),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    CreatedByUserId = table.Column<string>(nullable: true),
                    DeletedAt = table.Column<DateTime>(nullable: true),
                    DeletedByUserId = table.Column<string>(nullable: true),
                    Description = table.Column<string>(type: "nvarchar(MAX)", nullable: false),
                    Identifier = table.Column<string>(maxLength: 200, nullable: false),
                    OwnedByUserId = table.Column<string>(nullable: true),
                    RowVersion = table.Column<byte[]>(rowVersion: true, nullable: true),
                    Status = table.Column<int>(nullable: false),
                    Title = table.Column<string>(maxLength: 200, nullable: false)
                },
                schema: "dbo",
                constraints: table =>
                {
                    table.PrimaryKey("PK_Issues", x => x.IssueId);
                    // Restrict on all four user links means deleting a user fails while any issue
                    // still names them in one of these nullable columns. SQL Server also refuses
                    // several cascading paths from one table to the same parent, so these four
                    // could not all cascade.
                    table.ForeignKey(
                        name: "FK_Issues_Users_AssignedToUserId",
                        column: x => x.AssignedToUserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Issues_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Issues_Users_DeletedByUserId",
                        column: x => x.DeletedByUserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Issues_Users_OwnedByUserId",
                        column: x => x.OwnedByUserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                });

            // Old and new values are split by type, so a boolean, date, number or string keeps its
            // column type, with the Formatted columns holding text forms. Action and
            // CreatedByUserId are required here, unlike the user columns of Issues.
            migrationBuilder.CreateTable(
                name: "IssueHistoryItems",
                columns: table => new
                {
                    IssueHistoryItemId = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    Action = table.Column<string>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    CreatedByUserId = table.Column<string>(nullable: false),
                    Field = table.Column<string>(nullable: true),
                    IssueId = table.Column<long>(nullable: false),
                    ItemGroup = table.Column<Guid>(nullable: false),
                    OldValueBoolean = table.Column<bool>(nullable: true),
                    OldValueDateTime = table.Column<DateTime>(nullable: true),
                    OldValueFormatted = table.Column<string>(nullable: true),
                    OldValueNumeric = table.Column<decimal>(nullable: true),
                    OldValueString = table.Column<string>(nullable: true),
                    RelatedObjectId = table.Column<long>(nullable: true),
                    RelatedObjectType = table.Column<string>(nullable: true),
                    ValueBoolean = table.Column<bool>(nullable: true),
                    ValueDateTime = table.Column<DateTime>(nullable: true),
                    ValueFormatted = table.Column<string>(nullable: true),
                    ValueNumeric = table.Column<decimal>(nullable: true),
                    ValueString = table.Column<string>(nullable: true)
                },
                schema: "dbo",
                constraints: table =>
                {
                    table.PrimaryKey("PK_IssueHistoryItems", x => x.IssueHistoryItemId);
                    // Cascade: deleting a user deletes the history items they created, though the
                    // Restrict keys on Issues still block that delete if the user is linked to an
                    // issue.
                    table.ForeignKey(
                        name: "FK_IssueHistoryItems_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting an issue deletes its whole history.
                    table.ForeignKey(
                        name: "FK_IssueHistoryItems_Issues_IssueId",
                        column: x => x.IssueId,
                        principalTable: "Issues",
                        principalColumn: "IssueId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Cascade);
                });

            // TestResultDefectId is nullable, so a link row can point at a test result alone or at
            // one defect within it.
            migrationBuilder.CreateTable(
                name: "IssueTestResults",
                columns: table => new
                {
                    IssueTestResultId = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    IssueId = table.Column<long>(nullable: false),
                    TestResultDefectId = table.Column<long>(nullable: true),
                    TestResultId = table.Column<long>(nullable: false)
                },
                schema: "dbo",
                constraints: table =>
                {
                    table.PrimaryKey("PK_IssueTestResults", x => x.IssueTestResultId);
                    // Deleting an issue removes its link rows but leaves the test results and
                    // defects in place.
                    table.ForeignKey(
                        name: "FK_IssueTestResults_Issues_IssueId",
                        column: x => x.IssueId,
                        principalTable: "Issues",
                        principalColumn: "IssueId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a defect cannot be deleted while a link row points at it.
                    table.ForeignKey(
                        name: "FK_IssueTestResults_TestResultDefects_TestResultDefectId",
                        column: x => x.TestResultDefectId,
                        principalTable: "TestResultDefects",
                        principalColumn: "TestResultDefectId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict: a linked test result cannot be deleted; since Runs cascade to
                    // TestResults in the model, deleting a run with linked results fails as well.
                    table.ForeignKey(
                        name: "FK_IssueTestResults_TestResults_TestResultId",
                        column: x => x.TestResultId,
                        principalTable: "TestResults",
                        principalColumn: "TestResultId",
                        principalSchema: "dbo",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQL Server does not index foreign key columns by itself; these indexes serve lookups
            // by issue or user and the checks made when a referenced row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_IssueHistoryItems_CreatedByUserId",
                table: "IssueHistoryItems",
                column: "CreatedByUserId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_IssueHistoryItems_IssueId",
                table: "IssueHistoryItems",
                column: "IssueId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_Issues_AssignedToUserId",
                table: "Issues",
                column: "AssignedToUserId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_Issues_CreatedByUserId",
                table: "Issues",
                column: "CreatedByUserId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_Issues_DeletedByUserId",
                table: "Issues",
                column: "DeletedByUserId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_Issues_OwnedByUserId",
                table: "Issues",
                column: "OwnedByUserId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_IssueTestResults_IssueId",
                table: "IssueTestResults",
                column: "IssueId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_IssueTestResults_TestResultDefectId",
                table: "IssueTestResults",
                column: "TestResultDefectId",
                schema: "dbo");

            migrationBuilder.CreateIndex(
                name: "IX_IssueTestResults_TestResultId",
                table: "IssueTestResults",
                column: "TestResultId",
                schema: "dbo");
            
            // Runs last in Up, after every table and index above; Wait() blocks because Up is
            // synchronous, and a failed task surfaces here as an AggregateException.
            SqlScriptMigrator.ExecuteSqlScriptAsync(migrationBuilder, MIGRATION_ID, "AddRoleClaims").Wait();
        }

        /// <summary>
        /// Undoes Up in reverse order, so each step runs while what it depends on still exists.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // First in Down, mirroring its place at the end of Up, so the undo runs while the
            // issue tables still exist.
            SqlScriptMigrator.UndoSqlScriptAsync(migrationBuilder, MIGRATION_ID, "AddRoleClaims").Wait();
            // Both dependent tables go before Issues because SQL Server will not drop a table that
            // foreign keys still reference; their indexes and keys are dropped with them.
            migrationBuilder.DropTable(
                name: "IssueHistoryItems",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "IssueTestResults",
                schema: "dbo");

            // Dropped only after both tables referencing it are gone.
            migrationBuilder.DropTable(
                name: "Issues",
                schema: "dbo");

            // Removing the column discards each test's IssueProcessing value; running Up again
            // sets every test back to 'DISABLED'.
            migrationBuilder.DropColumn(
                name: "IssueProcessing",
                table: "Tests",
                schema: "dbo");
        }
    }
}
