/*
 * Creates the starting SQLite schema in Up and removes it in Down. Tables that others reference
 * are created first and dropped last: plates before their tasks, tasks before their histories,
 * users and roles before the join table, and plates and notifications before the synchronization
 * tasks that point at them. Deletions cascade along the plate, task and history chain and along
 * user-role links, while both links from a synchronization task are restrictive.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Flash.Storages.Entities;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flash.Entities.Migrations
{
    /// <summary>
    /// The first schema, as the later migrations' target models show it: plates, plate tasks and their history,
    /// notifications, synchronization tasks (linked to their notification through NotificationId), versions,
    /// and the local identity tables (dropped in 2021).
    /// </summary>
    [DbContext(typeof(FlashDbContext))]
    [Migration("20200917080000_InitialCreate")]
    [ExcludeFromCodeCoverage]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation gives the key SQLite's AUTOINCREMENT, so ids of
            // deleted rows are not handed out again; the other autoincrement tables below behave
            // the same way.
            migrationBuilder.CreateTable(
                name: "FlashPlates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InstrumentId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PlateBarcode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PlateUuid = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlashPlates", x => x.Id);
                });

            // The login itself is the primary key, so two users cannot share a login, and renaming
            // a user means changing the key that FlashUserRoles points at.
            migrationBuilder.CreateTable(
                name: "FlashUsers",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsForcePasswordChange = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    Password = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Surename = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlashUsers", x => x.Login);
                });

            // SynchronizationTaskId is created as a plain nullable column with no foreign key,
            // because in this schema the link runs the other way, from
            // SynchronizationTasks.NotificationId.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Error = table.Column<int>(type: "INTEGER", nullable: false),
                    EstimatedRemainingRunDuration = table.Column<int>(type: "INTEGER", nullable: false),
                    EstimatedRemainingStepDuration = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SynchronizationTaskId = table.Column<int>(type: "INTEGER", nullable: true),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Roles are keyed by a text Uuid of up to 36 characters, which FlashUserRoles.RoleId
            // references.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Uuid = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    IsVisible = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Uuid);
                });

            // The single text column is also the key, so each version string can appear only once.
            migrationBuilder.CreateTable(
                name: "Versions",
                columns: table => new
                {
                    Current = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Versions", x => x.Current);
                });

            migrationBuilder.CreateTable(
                name: "FlashPlateTasks",
                columns: table => new
                {
                    FlashPlateId = table.Column<int>(type: "INTEGER", nullable: false),
                    RunStepId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlateTaskStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ProfileDetail = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: true),
                    TaskProfileType = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one task per plate and run step: the pair (3, 7)
                    // can exist only once, while (3, 8) is a separate task of the same plate.
                    table.PrimaryKey("PK_FlashPlateTasks", x => new { x.FlashPlateId, x.RunStepId });
                    // Cascade means that deleting a plate deletes its tasks and, through the
                    // history table's own cascading key, their histories as well.
                    table.ForeignKey(
                        name: "FK_FlashPlateTasks_FlashPlates_FlashPlateId",
                        column: x => x.FlashPlateId,
                        principalTable: "FlashPlates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CreatedDate defaults to SQLite's current_timestamp, a UTC text value, when an insert
            // leaves it out. FlashPlateId and NotificationId are nullable, so a task can exist
            // with no plate or no notification.
            migrationBuilder.CreateTable(
                name: "SynchronizationTasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: false, defaultValueSql: "current_timestamp"),
                    FlashPlateId = table.Column<int>(type: "INTEGER", nullable: true),
                    NotificationId = table.Column<int>(type: "INTEGER", nullable: true),
                    Parameter4 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Path = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    ProcessedDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    PurgedDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    RunStepId = table.Column<int>(type: "INTEGER", nullable: false),
                    SynchronizationActivity = table.Column<int>(type: "INTEGER", nullable: false),
                    SynchronizationStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SynchronizationTasks", x => x.Id);
                    // Restrict means a plate still referenced by a synchronization task cannot be
                    // deleted until the task is removed or its FlashPlateId is cleared.
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_FlashPlates_FlashPlateId",
                        column: x => x.FlashPlateId,
                        principalTable: "FlashPlates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This key is also Restrict, so a notification cannot be deleted while a task
                    // points at it.
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_Notifications_NotificationId",
                        column: x => x.NotificationId,
                        principalTable: "Notifications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "FlashUserRoles",
                columns: table => new
                {
                    Login = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each login-role pair can appear only once, and both foreign keys cascade, so
                    // deleting a user or a role removes its pairs.
                    table.PrimaryKey("PK_FlashUserRoles", x => new { x.Login, x.RoleId });
                    table.ForeignKey(
                        name: "FK_FlashUserRoles_FlashUsers_Login",
                        column: x => x.Login,
                        principalTable: "FlashUsers",
                        principalColumn: "Login",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_FlashUserRoles_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Uuid",
                        onDelete: ReferentialAction.Cascade);
                });

            // ActionDate gets the same current_timestamp default as CreatedDate. UserId is free
            // text of up to 255 characters with no foreign key to FlashUsers.
            migrationBuilder.CreateTable(
                name: "FlashPlateTaskHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ActionDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: false, defaultValueSql: "current_timestamp"),
                    FlashPlateId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlateTaskStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RunStepId = table.Column<int>(type: "INTEGER", nullable: false),
                    StateChange = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlashPlateTaskHistories", x => x.Id);
                    // The two-column foreign key must match the two-column primary key of
                    // FlashPlateTasks in both order and type.
                    table.ForeignKey(
                        name: "FK_FlashPlateTaskHistories_FlashPlateTasks_FlashPlateId_RunStepId",
                        columns: x => new { x.FlashPlateId, x.RunStepId },
                        principalTable: "FlashPlateTasks",
                        principalColumns: new[] { "FlashPlateId", "RunStepId" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign-key columns of the child tables, so lookups and cascade or
            // restrict checks from the parent side need no full scan. FlashPlateTasks needs no
            // such index because its primary key already starts with FlashPlateId.
            migrationBuilder.CreateIndex(
                name: "IX_FlashPlateTaskHistories_FlashPlateId_RunStepId",
                table: "FlashPlateTaskHistories",
                columns: new[] { "FlashPlateId", "RunStepId" });

            migrationBuilder.CreateIndex(
                name: "IX_FlashUserRoles_RoleId",
                table: "FlashUserRoles",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_SynchronizationTasks_FlashPlateId",
                table: "SynchronizationTasks",
                column: "FlashPlateId");

            // Unique makes the link one-to-one, with one synchronization task per notification.
            // SQLite treats NULLs as distinct in a unique index, so any number of tasks may have
            // no notification.
            migrationBuilder.CreateIndex(
                name: "IX_SynchronizationTasks_NotificationId",
                table: "SynchronizationTasks",
                column: "NotificationId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first so that no dropped table is still referenced by a table that
            // remains: histories before tasks, the join table before users and roles, and
            // synchronization tasks before notifications and plates.
            migrationBuilder.DropTable(name: "FlashPlateTaskHistories");
            migrationBuilder.DropTable(name: "FlashUserRoles");
            migrationBuilder.DropTable(name: "SynchronizationTasks");
            migrationBuilder.DropTable(name: "Versions");
            migrationBuilder.DropTable(name: "FlashPlateTasks");
            migrationBuilder.DropTable(name: "FlashUsers");
            migrationBuilder.DropTable(name: "Roles");
            migrationBuilder.DropTable(name: "Notifications");
            // FlashPlates is dropped last because both tasks and synchronization tasks referenced
            // it.
            migrationBuilder.DropTable(name: "FlashPlates");
        }
    }
}
