/*
 * Maps the Notification entity for Entity Framework Core: Id is the key, Status and UserId share
 * one length cap, and an optional one-to-one link to a synchronization task is keyed from the
 * notification side.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class NotificationEntityConfiguration : IEntityTypeConfiguration<Notification>
    {
        public void Configure(EntityTypeBuilder<Notification> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.Status)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_64);

            builder.Property(x => x.UserId)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_64);

            // HasForeignKey<Notification> puts SynchronizationTaskId on the notification, and
            // IsRequired(false) lets a notification be saved without a linked task.
            builder.HasOne(x => x.SynchronizationTask)
                .WithOne(synchronizationTask => synchronizationTask.Notification)
                .HasForeignKey<Notification>(notification => notification.SynchronizationTaskId)
                .IsRequired(false);
        }
    }
}
