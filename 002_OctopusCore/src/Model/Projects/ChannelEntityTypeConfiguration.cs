/*
 * Sets up the EF Core mapping for Channel. DataVersion is marked as the row version used for
 * optimistic concurrency, and Slug is limited to 210 characters. The private JsonColumn property
 * named by Channel.JsonPropertyName goes through the injected converter and comparer. The comparer
 * lets change tracking detect edits made inside the JSON object, because changing its lists in
 * place leaves the reference the same.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects
{
    class ChannelEntityTypeConfiguration : IEntityTypeConfiguration<Channel>
    {
        private readonly JsonValueConverter<Channel.JsonColumn> converter;
        private readonly JsonValueComparer<Channel.JsonColumn> jsonValueComparer;

        public ChannelEntityTypeConfiguration(JsonValueConverter<Channel.JsonColumn> converter,
            JsonValueComparer<Channel.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Channel> builder)
        {
            builder.Property(c => c.DataVersion).IsRowVersion();
            builder.Property(c => c.Slug)
                .HasMaxLength(210);
            
            builder.Property<Channel.JsonColumn>(Channel.JsonPropertyName)
                .HasConversion(converter, jsonValueComparer);
        }
    }
}
