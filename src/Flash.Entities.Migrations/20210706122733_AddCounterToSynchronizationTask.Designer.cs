using System;
using Flash.Storages.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flash.Entities.Migrations
{
    [DbContext(typeof(FlashDbContext))]
    [Migration("20210706122733_AddCounterToSynchronizationTask")]
    partial class AddCounterToSynchronizationTask
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.8");

            modelBuilder.Entity("Flash.Entities.Models.FirmwareUpdateInfo", b =>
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

                    b.HasKey("Id");

                    b.ToTable("FirmwareUpdateInfo");
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlate", b =>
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
                        .HasColumnType("TEXT")
                        .HasMaxLength(4096);

                    b.Property<int>("TaskProfileType")
                        .HasColumnType("INTEGER");

                    b.HasKey("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTasks");
                });

            modelBuilder.Entity("Flash.Entities.Models.FlashPlateTaskHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.HasKey("Id");

                    b.HasIndex("FlashPlateId", "RunStepId");

                    b.ToTable("FlashPlateTaskHistories");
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
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.Property<int?>("SynchronizationTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.HasKey("Id");

                    b.ToTable("Notifications");
                });

            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask", b =>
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

                    b.Property<int?>("SynchronizationAudit")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FlashPlateId");

                    b.HasIndex("NotificationId")
                        .IsUnique();

                    b.ToTable("SynchronizationTasks");
                });

            modelBuilder.Entity("Flash.Entities.Models.Version", b =>
                {
                    b.Property<string>("Current")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.HasKey("Current");

                    b.ToTable("Versions");
                });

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
                    b.HasOne("Flash.Entities.Models.FlashPlateTask", "FlashPlateTask")
                        .WithMany("FlashPlateTaskHistories")
                        .HasForeignKey("FlashPlateId", "RunStepId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Flash.Entities.Models.SynchronizationTask", b =>
                {
                    b.HasOne("Flash.Entities.Models.FlashPlate", "FlashPlate")
                        .WithMany("SynchronizationTasks")
                        .HasForeignKey("FlashPlateId");

                    b.HasOne("Flash.Entities.Models.Notification", "Notification")
                        .WithOne("SynchronizationTask")
                        .HasForeignKey("Flash.Entities.Models.SynchronizationTask", "NotificationId");
                });
        }
    }
}
