/*
 * Maps `SynchronizationTask`: an `Id` key, text length limits, and a database-filled creation
 * time. It has an optional many-to-one link to a plate and an optional one-to-one link to a
 * notification. In that one-to-one link, the foreign key is `Notification.SynchronizationTaskId`.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class SynchronizationTaskEntityConfiguration : IEntityTypeConfiguration<SynchronizationTask>
    {
        public void Configure(EntityTypeBuilder<SynchronizationTask> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.Parameter4)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_64);

            // `Path` allows up to 2048 characters, far more than the other text columns.
            builder.Property(x => x.Path)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_2048);

            // SQLite fills `CreatedDate` with the current UTC time when an insert leaves the
            // property at its CLR default.
            builder.Property(x => x.CreatedDate)
                .HasDefaultValueSql("current_timestamp");

            // Matches the optional plate relationship declared in `FlashPlateEntityConfiguration`;
            // a null `FlashPlateId` means the task belongs to no plate.
            builder.HasOne(x => x.FlashPlate)
                .WithMany(flashPlate => flashPlate.SynchronizationTasks)
                .HasForeignKey(x => x.FlashPlateId)
                .IsRequired(false);

            // This call makes `Notification` the dependent, keyed by `SynchronizationTaskId`;
            // `IsRequired(false)` allows a task without a notification.
            builder.HasOne(x => x.Notification)
                .WithOne(notification => notification.SynchronizationTask)
                .HasForeignKey<Notification>(notification => notification.SynchronizationTaskId)
                .IsRequired(false);
        }
    }
}
