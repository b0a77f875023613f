/*
 * Maps `FlashPlateTaskHistory`: an `Id` key, a length limit on `UserId`, a database-side default
 * timestamp, and a link to its parent task. That link goes through the task's composite (plate,
 * run step) key.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class FlashPlateTaskHistoryEntityConfiguration : IEntityTypeConfiguration<FlashPlateTaskHistory>
    {
        public void Configure(EntityTypeBuilder<FlashPlateTaskHistory> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.UserId)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_255);

            // `current_timestamp` is the SQLite function that yields UTC as "YYYY-MM-DD HH:MM:SS".
            // EF omits the column when the property still holds its CLR default, and the database
            // fills it in.
            builder.Property(x => x.ActionDate)
                .HasDefaultValueSql("current_timestamp");

            // Uses the same two-column foreign key as `FlashPlateTaskEntityConfiguration`; a
            // history row must match an existing plate and run step pair.
            builder.HasOne(x => x.FlashPlateTask)
                .WithMany(flashPlateTask => flashPlateTask.FlashPlateTaskHistories)
                .HasForeignKey(flashPlateTaskHistory => new { flashPlateTaskHistory.FlashPlateId, flashPlateTaskHistory.RunStepId });
        }
    }
}
