/*
 * Describes the full FlashDbContext database model that EF Core compares with the current entity
 * configuration when a new migration is added. BuildModel first declares nine tables with SQLite
 * column types, keys and indexes. A second pass then wires relationships and navigations, so every
 * entity a foreign key names is already declared. Plates own tasks, tasks own history rows, and
 * synchronization tasks optionally point at a plate and pair one-to-one with a notification.
 * Warnings 219, 612 and 618 are silenced for the whole file.
 */
#pragma warning disable 219, 612, 618
#nullable enable
using Flash.Storages.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;

namespace Flash.Entities.Migrations
{
    [DbContext(typeof(FlashDbContext))]
    partial class FlashDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.29");

            modelBuilder.Entity("Flash.Storages.Entities.Models.FirmwareUpdateInfo", b =>
                {
                    // An int key with ValueGeneratedOnAdd becomes an INTEGER primary key in
                    // SQLite, so the database assigns the next rowid when an entity is inserted
                    // with Id 0.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // SQLite has few storage classes, so ushort, bool and int values all land in
                    // INTEGER columns, with bools stored as 0 or 1.
                    b.Property<ushort>("DeviceType")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FirmwareUpdateRequired")
                        .HasColumnType("INTEGER");

                    // Unlike FirmwareUpdateRequired, this column accepts NULL, so it holds three
                    // states: NULL, 0 and 1.
                    b.Property<bool?>("FirmwareUpdateSuccessful")
                        .HasColumnType("INTEGER");

                    // IsRequired makes the column NOT NULL; the other non-key string properties in
                    // this model are nullable.
                    b.Property<string>("FirmwareVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("FirmwareUpdateInfo");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlate", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // SQLite does not enforce declared lengths on TEXT columns, so this and the
                    // other HasMaxLength limits live in the model while the database still stores
                    // longer strings.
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

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlateTask", b =>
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

                    // Composite key of two caller-set values: (5, 2) and (5, 3) can coexist, but a
                    // second (5, 2) conflicts.
                    b.HasKey("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTasks");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlateTaskHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // A row inserted without an ActionDate gets SQLite's current UTC time as text
                    // in the form YYYY-MM-DD HH:MM:SS.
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

                    // Indexes the same pair that forms the FlashPlateTask key, backing the
                    // composite foreign key declared below; history rows have their own Id, so
                    // many can share one pair.
                    b.HasIndex("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTaskHistories");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashUserLoginAttempts", b =>
                {
                    // Login is the primary key, so there is at most one attempts row per login.
                    b.Property<string>("Login")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("LockUntil")
                        .HasColumnType("TEXT");

                    b.HasKey("Login");

                    b.ToTable("FlashUserLoginAttempts");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashUserToken", b =>
                {
                    // Same Login key as FlashUserLoginAttempts, but no relationship between the
                    // two tables is declared.
                    b.Property<string>("Login")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("RefreshToken")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("TokenExpiration")
                        .HasColumnType("TEXT");

                    b.HasKey("Login");

                    b.ToTable("FlashUserTokens");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.Notification", b =>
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

                    b.Property<int?>("SynchronizationTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index makes the link one-to-one: two notifications cannot
                    // reference the same task, while SQLite treats NULLs as distinct, so any
                    // number can have none.
                    b.HasIndex("SynchronizationTaskId")
                        .IsUnique();

                    b.ToTable("Notifications");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.SynchronizationTask", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Counter")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("current_timestamp");

                    b.Property<int?>("FlashPlateId")
                        .HasColumnType("INTEGER");

                    // A plain column here; the one-to-one link to Notification runs through
                    // Notification.SynchronizationTaskId, not this value.
                    b.Property<int?>("NotificationId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Parameter4")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ProcessedDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("PurgedDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("RunStepId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationActivity")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SynchronizationAudit")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FlashPlateId");

                    b.ToTable("SynchronizationTasks");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.Version", b =>
                {
                    b.Property<string>("Current")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Current");

                    b.ToTable("Versions");
                });

            // Relationships start here, after every entity is declared; the same entity names are
            // reopened to add foreign keys and navigations.
            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlateTask", b =>
                {
                    // Each task needs an existing plate, and Cascade means deleting a plate
                    // deletes its tasks, which cascades again to their history rows below.
                    b.HasOne("Flash.Storages.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("PlateTasks")
                        .HasForeignKey("FlashPlateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FlashPlate");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlateTaskHistory", b =>
                {
                    b.HasOne("Flash.Storages.Entities.Models.FlashPlateTask", "FlashPlateTask")
                        .WithMany("FlashPlateTaskHistories")
                        .HasForeignKey("FlashPlateId", "RunStepId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FlashPlateTask");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.Notification", b =>
                {
                    // For a one-to-one link the dependent side must be named, here Notification;
                    // the link is optional because SynchronizationTaskId is nullable.
                    b.HasOne("Flash.Storages.Entities.Models.SynchronizationTask", "SynchronizationTask")
                        .WithOne("Notification")
                        .HasForeignKey("Flash.Storages.Entities.Models.Notification", "SynchronizationTaskId");

                    b.Navigation("SynchronizationTask");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.SynchronizationTask", b =>
                {
                    // Without IsRequired and with a nullable FlashPlateId, a synchronization task
                    // may exist without a plate.
                    b.HasOne("Flash.Storages.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("SynchronizationTasks")
                        .HasForeignKey("FlashPlateId");

                    b.Navigation("FlashPlate");
                });

            // Registers the principal-side navigations, the other ends of the relationships
            // declared above.
            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlate", b =>
                {
                    b.Navigation("PlateTasks");

                    b.Navigation("SynchronizationTasks");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.FlashPlateTask", b =>
                {
                    b.Navigation("FlashPlateTaskHistories");
                });

            modelBuilder.Entity("Flash.Storages.Entities.Models.SynchronizationTask", b =>
                {
                    b.Navigation("Notification");
                });
#pragma warning restore 612, 618
        }
    }
}
