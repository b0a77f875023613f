/*
 * Maps `FlashUserLoginAttempts`, using the login string itself as the primary key. Each login
 * therefore has a single row holding its attempt count.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class FlashUserLoginAttemptsConfiguration : IEntityTypeConfiguration<FlashUserLoginAttempts>
    {
        public void Configure(EntityTypeBuilder<FlashUserLoginAttempts> builder)
        {
            // Using `Login` as the key allows only one row per login, so counts are updated in
            // place rather than appended.
            builder.HasKey(x => x.Login);

            // Logins longer than 20 characters exceed the mapped column length.
            builder.Property(x => x.Login)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_20);

            builder.Property(x => x.Attempts)
                .IsRequired(true);
        }
    }
}
