/*
 * Configures how EF Core maps Event to its table, using converters and comparers supplied through
 * the constructor. Json and JsonBlob both hold an Event.JsonColumn value and share one comparer:
 * Json is stored as a JSON string and JsonBlob as optional compressed JSON. ChangeDetails is
 * stored as optional compressed JSON.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Events
{
    internal class EventEntityTypeConfiguration : IEntityTypeConfiguration<Event>
    {
        private readonly CompressedJsonValueConverter<Event.JsonColumn> jsonBlobConverter;
        private readonly JsonValueConverter<Event.JsonColumn> jsonStringConverter;
        private readonly JsonValueComparer<Event.JsonColumn> jsonComparer;
        private readonly CompressedJsonValueConverter<ChangeDetails> changeDetailsConverter;
        private readonly JsonValueComparer<ChangeDetails> changeDetailsComparer;

        public EventEntityTypeConfiguration(
            CompressedJsonValueConverter<Event.JsonColumn> jsonBlobConverter,
            JsonValueConverter<Event.JsonColumn> jsonStringConverter,
            JsonValueComparer<Event.JsonColumn> jsonComparer,
            CompressedJsonValueConverter<ChangeDetails> changeDetailsConverter,
            JsonValueComparer<ChangeDetails> changeDetailsComparer)
        {
            this.jsonBlobConverter = jsonBlobConverter;
            this.jsonStringConverter = jsonStringConverter;
            this.jsonComparer = jsonComparer;
            this.changeDetailsConverter = changeDetailsConverter;
            this.changeDetailsComparer = changeDetailsComparer;
        }
        
        public void Configure(EntityTypeBuilder<Event> builder)
        {
            // AutoId is generated by the database on both insert and update, so EF reads it back
            // after saving instead of writing it.
            builder.Property(e => e.AutoId).ValueGeneratedOnAddOrUpdate();
            // 45 characters fits the longest textual IPv6 form, an IPv4-mapped address with a
            // dotted-quad tail.
            builder.Property(e => e.IpAddress).HasMaxLength(45);
            
            // Named by string, so EF maps whatever member Event declares under that name. Property
            // access mode makes EF go through its getter and setter rather than a backing field,
            // and the comparer decides when EF treats the value as changed.
            builder.Property("Json")
                .UsePropertyAccessMode(PropertyAccessMode.Property)
                .HasConversion(jsonStringConverter, jsonComparer);

            builder.Property("JsonBlob")
                .IsRequired(false)
                .UsePropertyAccessMode(PropertyAccessMode.Property)
                .HasConversion(jsonBlobConverter, jsonComparer);

            builder.Property(e => e.ChangeDetails)
                .IsRequired(false)
                .UsePropertyAccessMode(PropertyAccessMode.Property)
                .HasConversion(changeDetailsConverter, changeDetailsComparer);
        }
    }
}
