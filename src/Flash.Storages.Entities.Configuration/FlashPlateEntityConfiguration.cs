/*
 * Maps the `FlashPlate` entity: an `Id` key, length limits on its text columns, and its two
 * one-to-many relationships. A plate owns its plate tasks through a required foreign key, while
 * synchronization tasks may exist without a plate.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class FlashPlateEntityConfiguration : IEntityTypeConfiguration<FlashPlate>
    {
        public void Configure(EntityTypeBuilder<FlashPlate> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.PlateUuid)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_64);

            builder.Property(x => x.InstrumentId)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_32);

            builder.Property(x => x.PlateBarcode)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_32);

            // Under EF Core convention, a required relationship cascades deletes, so removing a
            // plate also removes its plate tasks.
            builder.HasMany(x => x.PlateTasks)
                .WithOne(flashPlateTask => flashPlateTask.FlashPlate)
                .HasForeignKey(flashPlateTask => flashPlateTask.FlashPlateId);

            // `IsRequired(false)` makes `FlashPlateId` optional on synchronization tasks. A task
            // can be stored with no plate, and deleting a plate does not delete the tasks that
            // refer to it.
            builder.HasMany(x => x.SynchronizationTasks)
                .WithOne(synchronizationTask => synchronizationTask.FlashPlate)
                .HasForeignKey(synchronizationTask => synchronizationTask.FlashPlateId)
                .IsRequired(false);
        }
    }
}
