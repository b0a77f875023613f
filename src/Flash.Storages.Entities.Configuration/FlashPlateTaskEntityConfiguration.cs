/*
 * Maps `FlashPlateTask`, which is keyed by plate and run step, to its plate and to its history
 * rows. The composite key is also the foreign key that history rows use to point back at their
 * task.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class FlashPlateTaskEntityConfiguration : IEntityTypeConfiguration<FlashPlateTask>
    {
        public void Configure(EntityTypeBuilder<FlashPlateTask> builder)
        {
            // Composite key: at most one task row per plate and run step. For example, plate 5
            // with run step 2 can appear only once; inserting it again violates the key.
            builder.HasKey(x => new { x.FlashPlateId, x.RunStepId });

            builder.Property(x => x.ProfileDetail)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_4096);

            // Mirrors the relationship declared in `FlashPlateEntityConfiguration`; both sides
            // must name the same navigations and key, or EF builds two separate relationships.
            builder.HasOne(x => x.FlashPlate)
                .WithMany(flashPlate => flashPlate.PlateTasks)
                .HasForeignKey(x => x.FlashPlateId);

            // The composite foreign key must list its columns in the same order as the principal
            // key above, plate id first and run step second.
            builder.HasMany(x => x.FlashPlateTaskHistories)
                .WithOne(flashPlateTaskHistory => flashPlateTaskHistory.FlashPlateTask)
                .HasForeignKey(flashPlateTaskHistory => new { flashPlateTaskHistory.FlashPlateId, flashPlateTaskHistory.RunStepId });
        }
    }
}
