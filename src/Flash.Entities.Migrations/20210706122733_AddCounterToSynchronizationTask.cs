/*
 * Adds a required integer Counter column to SynchronizationTasks, with existing rows set to 0.
 * Down removes the column by rebuilding the table: it creates a copy without Counter, moves the
 * rows over, drops the original and renames the copy, and those steps must run in that order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flash.Entities.Migrations
{
    [ExcludeFromCodeCoverage]
    public partial class AddCounterToSynchronizationTask : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default is what fills rows that already
            // exist, so a table holding five tasks ends up with Counter = 0 on all five.
            migrationBuilder.AddColumn<int>(
                name: "Counter",
                table: "SynchronizationTasks",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The temporary table lists every column the table had before Up, with Counter left
            // out.
            migrationBuilder.CreateTable(
                name: "ef_temp_SynchronizationTasks",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedDate = table.Column<DateTimeOffset>(nullable: false, defaultValueSql: "current_timestamp"),
                    FlashPlateId = table.Column<int>(nullable: true),
                    NotificationId = table.Column<int>(nullable: true),
                    CreatedBy = table.Column<string>(maxLength: 64, nullable: true),
                    Parameter4 = table.Column<string>(maxLength: 64, nullable: true),
                    ProcessedDate = table.Column<DateTimeOffset>(nullable: true),
                    PurgedDate = table.Column<DateTimeOffset>(nullable: true),
                    RunStepId = table.Column<int>(nullable: false),
                    SynchronizationActivity = table.Column<int>(nullable: false),
                    SynchronizationStatus = table.Column<int>(nullable: false),
                    SynchronizationAudit = table.Column<int>(nullable: true),
                    Path = table.Column<string>(maxLength: 2048, nullable: true)
                },
                constraints: table =>
                {
                    // The key and foreign key names are the original ones, so after the rename the
                    // constraints carry the same names as before Up.
                    table.PrimaryKey("PK_SynchronizationTasks", x => x.Id);
                    // Both foreign keys use Restrict, so a plate or notification that a task still
                    // points to cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_FlashPlates_FlashPlateId",
                        column: x => x.FlashPlateId,
                        principalTable: "FlashPlates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_Notifications_NotificationId",
                        column: x => x.NotificationId,
                        principalTable: "Notifications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Copying Id explicitly keeps every row's key, so Notification and FlashPlate links
            // stay valid. Counter is not selected, so its values are discarded.
            migrationBuilder.Sql(
                "INSERT INTO \"ef_temp_SynchronizationTasks\" (\"Id\", \"CreatedDate\", \"FlashPlateId\", \"NotificationId\", \"CreatedBy\", \"Parameter4\", \"ProcessedDate\", \"PurgedDate\", \"RunStepId\", \"SynchronizationActivity\", \"SynchronizationStatus\", \"SynchronizationAudit\", \"Path\") " +
                "SELECT \"Id\", \"CreatedDate\", \"FlashPlateId\", \"NotificationId\", \"CreatedBy\", \"Parameter4\", \"ProcessedDate\", \"PurgedDate\", \"RunStepId\", \"SynchronizationActivity\", \"SynchronizationStatus\", \"SynchronizationAudit\", \"Path\" FROM \"SynchronizationTasks\";");

            // The rows must already be copied here, or they would be lost.
            migrationBuilder.DropTable(
                name: "SynchronizationTasks");

            // This can run only after the drop, once the original name is free.
            migrationBuilder.RenameTable(
                name: "ef_temp_SynchronizationTasks",
                newName: "SynchronizationTasks");
        }
    }
}
