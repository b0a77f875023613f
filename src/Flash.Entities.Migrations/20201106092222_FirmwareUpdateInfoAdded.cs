/*
 * Adds the FirmwareUpdateInfo table to the SQLite database through Entity Framework Core
 * migrations, and records the whole entity model as it stands once that table exists. Up creates
 * the table and Down drops it again. BuildTargetModel describes every entity, key, index and
 * relationship, so the tooling can compare the next model change against this point. The
 * attributes bind the migration to FlashDbContext and give it the identifier that orders it among
 * the other migrations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Flash.Storages.Entities;
using System.Diagnostics.CodeAnalysis;

#nullable disable

namespace Flash.Entities.Migrations
{
    /// <summary>
    /// The DbContext attribute lets the tooling pick this class up for FlashDbContext. The
    /// Migration identifier sorts by its leading digits to fix when the migration runs, and it is
    /// the key written to the migrations history table once applied.
    /// </summary>
    [DbContext(typeof(FlashDbContext))]
    [Migration("20201106092222_FirmwareUpdateInfoAdded")]
    [ExcludeFromCodeCoverage]
    public class FirmwareUpdateInfoAdded : Migration
    {
        /// <summary>
        /// Creates only the new table and leaves every other table untouched. Up and Down must stay
        /// mirror images, or rolling back and reapplying would leave a different schema.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only FirmwareUpdateSuccessful is nullable, so a row can exist before that outcome is
            // known. Every other column needs a value on insert, and FirmwareVersion becomes a NOT
            // NULL TEXT column.
            migrationBuilder.CreateTable(
                name: "FirmwareUpdateInfo",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Device = table.Column<ushort>(nullable: false),
                    FirmwareVersion = table.Column<string>(nullable: false),
                    FirmwareUpdateRequired = table.Column<bool>(nullable: false),
                    FirmwareUpdateSuccessful = table.Column<bool>(nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is given an explicit constraint name that matches the PK_
                    // prefix EF uses, so later migrations can refer to it by that name.
                    table.PrimaryKey("PK_FirmwareUpdateInfo", x => x.Id);
                });
        }

        /// <summary>
        /// Dropping the table deletes every firmware update row with it, so a rollback past this
        /// migration loses that data.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FirmwareUpdateInfo");
        }

        /// <summary>
        /// This snapshot is not run against the database. EF compares it with the current model to
        /// work out what the next migration must change, so it has to match the schema that Up
        /// leaves behind.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.8");

            // In SQLite the bool and ushort properties are stored as INTEGER columns, and Id is
            // generated on add, which matches the autoincrement column built in Up.
            modelBuilder.Entity("Flash.Entities.Models.FirmwareUpdateInfo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<ushort>("Device")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FirmwareUpdateRequired")
                        .HasColumnType("INTEGER");

                    // The nullable bool gives three states: null when no result has been stored,
                    // and 0 or 1 otherwise.
                    b.Property<bool?>("FirmwareUpdateSuccessful")
                        .HasColumnType("INTEGER");

                    // IsRequired here matches the nullable: false given to this column in Up.
                    b.Property<string>("FirmwareVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("FirmwareUpdateInfo");
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlate", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // SQLite does not enforce declared lengths on TEXT columns, so these maximums
                    // describe the model rather than limit what the database accepts.
                    b.Property<string>("InstrumentId")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlateBarcode")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlateUuid")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("FlashPlates");
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTask", b =>
                {
                    b.Property<int>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlateTaskStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProfileDetail")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<int>("TaskProfileType")
                        .HasColumnType("INTEGER");

                    // Each task is keyed by the pair of plate and run step, so one plate holds at
                    // most one task per run step.
                    b.HasKey("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTasks");
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTaskHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ActionDate falls back to SQLite's current_timestamp when a row is inserted
                    // without it, so each history entry gets its time from the database.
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
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This composite index matches the two-column foreign key to FlashPlateTask
                    // declared further down, so lookups from a task to its history can use it.
                    b.HasIndex("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTaskHistories");
                });

            modelBuilder.Entity("Flash.Entities.Models.Identity.FlashUser", b =>
                {
                    b.Property<string>("Login")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsForcePasswordChange")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("Password")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("Surename")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    // Users are keyed by Login, so FlashUserRole links to them by that string
                    // rather than by a numeric id.
                    b.HasKey("Login");

                    b.ToTable("FlashUsers");
                });

            modelBuilder.Entity("Flash.Entities.Models.Identity.FlashUserRole", b =>
                {
                    b.Property<string>("Login")
                        .HasColumnType("TEXT");

                    b.Property<string>("RoleId")
                        .HasColumnType("TEXT");

                    // The composite key stops the same role from being given to one login twice.
                    // Only RoleId needs its own index, because Login already leads the key.
                    b.HasKey("Login", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("FlashUserRoles");
                });

            modelBuilder.Entity("Flash.Entities.Models.Identity.Role", b =>
                {
                    b.Property<string>("Uuid")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsVisible")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // Roles are keyed by a string Uuid capped at 36 characters.
                    b.HasKey("Uuid");

                    b.ToTable("Roles");
                });

            modelBuilder.Entity("Flash.Entities.Models.Notification", b =>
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
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // The nullable SynchronizationTaskId is a plain column here. The one-to-one
                    // link to SynchronizationTask is carried by NotificationId on the other side.
                    b.Property<int?>("SynchronizationTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Notifications");
                });

            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CreatedDate takes current_timestamp by default. ProcessedDate has no default
                    // and cannot be null, while PurgedDate can stay null.
                    b.Property<DateTimeOffset>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("current_timestamp");

                    b.Property<int?>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("NotificationId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Parameter4")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ProcessedDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("PurgedDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationActivity")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FlashPlateId");

                    // The unique index on NotificationId means no two synchronization tasks can
                    // point at the same notification, which enforces the one-to-one link declared
                    // below.
                    b.HasIndex("NotificationId")
                        .IsUnique();

                    b.ToTable("SynchronizationTasks");
                });

            modelBuilder.Entity("Flash.Entities.Models.Version", b =>
                {
                    b.Property<string>("Current")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // The Versions table is keyed by the Current string itself, so each value can
                    // appear only once.
                    b.HasKey("Current");

                    b.ToTable("Versions");
                });

            // Deleting a FlashPlate cascades to its tasks. Through the next relationship it then
            // cascades to those tasks' history rows, so a single plate delete can remove three
            // levels of rows.
            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTask", b =>
                {
                    b.HasOne("Flash.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("PlateTasks")
                        .HasForeignKey("FlashPlateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTaskHistory", b =>
                {
                    // The history rows point at a task through both key columns, matching the
                    // composite key of FlashPlateTask.
                    b.HasOne("Flash.Entities.Models.FlashPlateTask", "FlashPlateTask")
                        .WithMany("FlashPlateTaskHistories")
                        .HasForeignKey("FlashPlateId", "RunStepId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.Identity.FlashUserRole", b =>
                {
                    // Both sides of the user and role link cascade, so deleting either a user or a
                    // role removes the matching FlashUserRole rows.
                    b.HasOne("Flash.Entities.Models.Identity.FlashUser", "FlashUser")
                        .WithMany("FlashUserRoles")
                        .HasForeignKey("Login")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Flash.Entities.Models.Identity.Role", "Role")
                        .WithMany("FlashUserRoles")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask", b =>
                {
                    // FlashPlateId is nullable and not marked required, so a synchronization task
                    // can exist without a plate.
                    b.HasOne("Flash.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("SynchronizationTasks")
                        .HasForeignKey("FlashPlateId");

                    // WithOne makes this a one-to-one link. Its foreign key sits on
                    // SynchronizationTask and is backed by the unique NotificationId index above.
                    b.HasOne("Flash.Entities.Models.Notification", "Notification")
                        .WithOne("SynchronizationTask")
                        .HasForeignKey("Flash.Entities.Models.SynchronizationTask", "NotificationId");
                });
#pragma warning restore 612, 618
        }
    }
}
