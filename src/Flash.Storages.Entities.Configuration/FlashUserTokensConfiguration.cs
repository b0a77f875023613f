/*
 * Maps `FlashUserToken` with the login as its primary key, limiting logins to 20 characters and
 * refresh tokens to 32. Each login can hold only one stored refresh token at a time.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class FlashUserTokensConfiguration : IEntityTypeConfiguration<FlashUserToken>
    {
        public void Configure(EntityTypeBuilder<FlashUserToken> builder)
        {
            // One token row per login: storing a new token for the same login must update this
            // row, because inserting a second row would violate the key.
            builder.HasKey(x => x.Login);

            builder.Property(x => x.Login)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_20);

            builder.Property(x => x.RefreshToken)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_32);
        }
    }
}
