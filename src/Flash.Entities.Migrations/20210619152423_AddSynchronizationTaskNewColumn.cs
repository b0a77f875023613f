/*
 * Adds two nullable columns, SynchronizationAudit (integer) and CreatedBy (text), to the
 * SynchronizationTasks table of the SQLite database behind FlashDbContext, and undoes that by
 * rebuilding the table without them. EF Core calls Up when applying the migration and Down when
 * reverting it, and BuildTargetModel supplies the model snapshot tied to this migration. Down
 * depends on a fixed order: it renames the existing table, creates a new one with the earlier
 * schema, copies the rows across, and only then drops the renamed table.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Flash.Storages.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flash.Entities.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to FlashDbContext. The Migration id's timestamp
    /// prefix sets where it runs in the sequence of migrations.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DbContext(typeof(FlashDbContext))]
    [Migration("20210619152423_AddSynchronizationTaskNewColumn")]
    public class AddSynchronizationTaskNewColumn : Migration
    {
        /// <summary>
        /// Both new columns are nullable, so existing rows simply get NULL and no default value or
        /// data backfill is needed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "SynchronizationAudit",
                table: "SynchronizationTasks",
                nullable: true);

            // SQLite stores this as TEXT and does not enforce the 2048 limit itself, so the
            // maxLength only reaches EF's model.
            migrationBuilder.AddColumn<string>(
                name: "CreatedBy",
                table: "SynchronizationTasks",
                maxLength: 2048,
                nullable: true);
        }

        /// <summary>
        /// The SQLite provider cannot drop a column in place, so the columns are removed by
        /// rebuilding the table. Any data in SynchronizationAudit and CreatedBy is lost when this
        /// runs.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Renaming first frees the original name for the new table while keeping the rows
            // available to copy.
            migrationBuilder.RenameTable(
                name: "SynchronizationTasks",
                newName: "SynchronizationTasks_old");

            // The column list must match the schema from before Up, because the INSERT below names
            // exactly these columns.
            migrationBuilder.CreateTable(
                name: "SynchronizationTasks",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedDate = table.Column<DateTimeOffset>(nullable: false, defaultValueSql: "current_timestamp"),
                    FlashPlateId = table.Column<int>(nullable: true),
                    NotificationId = table.Column<int>(nullable: true),
                    Parameter4 = table.Column<string>(maxLength: 64, nullable: true),
                    Path = table.Column<string>(maxLength: 2048, nullable: true),
                    ProcessedDate = table.Column<DateTimeOffset>(nullable: true),
                    PurgedDate = table.Column<DateTimeOffset>(nullable: true),
                    RunStepId = table.Column<int>(nullable: false),
                    SynchronizationActivity = table.Column<int>(nullable: false),
                    SynchronizationStatus = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The foreign keys are declared with the table because SQLite only accepts
                    // constraints at creation time.
                    table.PrimaryKey("PK_SynchronizationTasks", x => x.Id);
                    // With Restrict, the database refuses to delete a FlashPlates row that a task
                    // still references.
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_FlashPlates_FlashPlateId",
                        column: x => x.FlashPlateId,
                        principalTable: "FlashPlates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict applies the same way here: a referenced Notifications row cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_SynchronizationTasks_Notifications_NotificationId",
                        column: x => x.NotificationId,
                        principalTable: "Notifications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Ids are copied explicitly so existing keys keep their values, and the explicit
            // values override the default on CreatedDate. With the autoincrement key, later
            // inserts go above the highest copied Id.
            migrationBuilder.Sql(
                "INSERT INTO SynchronizationTasks (Id, CreatedDate, FlashPlateId, NotificationId, Parameter4, Path, ProcessedDate, PurgedDate, RunStepId, SynchronizationActivity, SynchronizationStatus) " +
                "SELECT Id, CreatedDate, FlashPlateId, NotificationId, Parameter4, Path, ProcessedDate, PurgedDate, RunStepId, SynchronizationActivity, SynchronizationStatus FROM SynchronizationTasks_old;");

            // The old table is dropped only after the copy, so a failed INSERT still leaves the
            // rows in SynchronizationTasks_old.
            migrationBuilder.DropTable(
                name: "SynchronizationTasks_old");
        }

        /// <summary>
        /// Builds, by entity name strings, the model that EF associates with this migration. Types
        /// map to SQLite affinities: integers, bools and enums as INTEGER, strings and
        /// DateTimeOffset as TEXT.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.8");

            // FirmwareVersion is the only required string in this entity. The other properties are
            // value types, except for the nullable FirmwareUpdateSuccessful.
            modelBuilder.Entity("Flash.Entities.Models.FirmwareUpdateInfo",b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<ushort>("DeviceType")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FirmwareUpdateRequired")
                        .HasColumnType("INTEGER");

                    b.Property<bool?>("FirmwareUpdateSuccessful")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FirmwareVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey(
                        "Id");

                    b.ToTable("FirmwareUpdateInfo");
                });

            // Each length limit on the string properties here belongs to the model only, since
            // SQLite does not enforce it.
            modelBuilder.Entity("Flash.Entities.Models.FlashPlate",b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstrumentId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(32);

                    b.Property<string>("PlateBarcode")
                        .HasColumnType("TEXT")
                        .HasMaxLength(32);

                    b.Property<string>("PlateUuid")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.HasKey(
                        "Id");

                    b.ToTable("FlashPlates");
                });

            // There is no surrogate key here: a plate can hold at most one task per run step,
            // because (FlashPlateId, RunStepId) is the key.
            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTask",b =>
                {
                    b.Property<int>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlateTaskStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProfileDetail")
                        .HasColumnType("TEXT")
                        .HasMaxLength(4096);

                    b.Property<int>("TaskProfileType")
                        .HasColumnType("INTEGER");

                    // The composite key is also the target of the foreign key that
                    // FlashPlateTaskHistory declares further down.
                    b.HasKey(
                        "FlashPlateId",
                        "RunStepId");

                    b.ToTable("FlashPlateTasks");
                });

            // History rows get their own generated Id, so any number of them can refer to the same
            // plate task.
            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTaskHistory",b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // When no value is supplied, the database fills ActionDate with
                    // current_timestamp at insert.
                    b.Property<DateTimeOffset>("ActionDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("current_timestamp");

                    b.Property<int>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlateTaskStatus")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StateChange")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(255);

                    b.HasKey(
                        "Id");

                    // This index covers the composite foreign key, which makes it quick to look up
                    // all history rows of one plate task.
                    b.HasIndex(
                        "FlashPlateId",
                        "RunStepId");

                    b.ToTable("FlashPlateTaskHistories");
                });

            modelBuilder.Entity("Flash.Entities.Models.Notification",b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Error")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EstimatedRemainingRunDuration")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EstimatedRemainingStepDuration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    // SynchronizationTaskId is configured here only as a plain nullable column.
                    // The link between notifications and tasks is defined from the
                    // SynchronizationTask side.
                    b.Property<int?>("SynchronizationTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.HasKey(
                        "Id");

                    b.ToTable("Notifications");
                });

            // This snapshot describes SynchronizationTask with the columns listed below only.
            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask",b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // As with ActionDate, CreatedDate falls back to the database timestamp when an
                    // insert omits it.
                    b.Property<DateTimeOffset>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("current_timestamp");

                    b.Property<int?>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("NotificationId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Parameter4")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.Property<string>("Path")
                        .HasColumnType("TEXT")
                        .HasMaxLength(2048);

                    b.Property<DateTimeOffset?>("ProcessedDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("PurgedDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationActivity")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey(
                        "Id");

                    b.HasIndex(
                        "FlashPlateId");

                    // The unique index lets a notification be referenced by at most one
                    // synchronization task, which makes the relationship one-to-one. SQLite allows
                    // multiple NULLs in a unique index, so many tasks can have no notification.
                    b.HasIndex(
                        "NotificationId")
                        .IsUnique();

                    b.ToTable("SynchronizationTasks");
                });

            // The single string property Current is the key, so each distinct version string can
            // appear in only one row.
            modelBuilder.Entity("Flash.Entities.Models.Version",b =>
                {
                    b.Property<string>("Current")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.HasKey(
                        "Current");

                    b.ToTable("Versions");
                });

            // A required relationship with cascade: deleting a FlashPlate deletes its
            // FlashPlateTasks.
            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTask",b =>
                {
                    b.HasOne("Flash.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("PlateTasks")
                        .HasForeignKey("FlashPlateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTaskHistory",b =>
                {
                    // The two-column foreign key matches FlashPlateTask's composite key. With
                    // cascade here as well, deleting a plate removes its tasks and, through them,
                    // their history rows.
                    b.HasOne("Flash.Entities.Models.FlashPlateTask", "FlashPlateTask")
                        .WithMany("FlashPlateTaskHistories")
                        .HasForeignKey("FlashPlateId", "RunStepId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask",b =>
                {
                    // FlashPlateId is nullable and no delete behavior is given, so EF's default
                    // for an optional relationship applies.
                    b.HasOne("Flash.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("SynchronizationTasks")
                        .HasForeignKey("FlashPlateId");

                    // The foreign key is named with the dependent entity type, which marks
                    // SynchronizationTask as the side holding NotificationId in this one-to-one
                    // link.
                    b.HasOne("Flash.Entities.Models.Notification", "Notification")
                        .WithOne("SynchronizationTask")
                        .HasForeignKey("Flash.Entities.Models.SynchronizationTask", "NotificationId");
                });
#pragma warning restore 612, 618
        }
    }
}
