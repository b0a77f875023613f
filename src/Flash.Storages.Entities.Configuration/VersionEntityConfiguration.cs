/*
 * Maps the `Version` entity, whose primary key is the `Current` version string itself, limited to
 * 20 characters.
 */
using Flash.Storages.Entities.Constants;
using Flash.Storages.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;
using Version = Flash.Storages.Entities.Models.Version;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public sealed class VersionEntityConfiguration : IEntityTypeConfiguration<Version>
    {
        public void Configure(EntityTypeBuilder<Version> builder)
        {
            // Keyed on the value rather than a generated id, so each distinct version string can
            // be stored only once.
            builder.HasKey(x => x.Current);

            builder.Property(x => x.Current)
                .HasMaxLength(EntityConfigurationConstants.NVARCHAR_20);
        }
    }
}
