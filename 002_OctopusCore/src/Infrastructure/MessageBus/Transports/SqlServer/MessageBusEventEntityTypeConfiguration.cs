/*
 * Entity Framework mapping for MessageBusEvent. SequenceNumber is the primary key, PayloadType is
 * limited to 1700 characters, and Created is mapped as a plain column. The member named "Json" is
 * stored through the JsonValueConverter supplied to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer;

class MessageBusEventEntityTypeConfiguration : IEntityTypeConfiguration<MessageBusEvent>
{
    JsonValueConverter<MessageBusEvent.JsonColumn> converter;

    public MessageBusEventEntityTypeConfiguration(JsonValueConverter<MessageBusEvent.JsonColumn> converter)
    {
        this.converter = converter;
    }
    
    public void Configure(EntityTypeBuilder<MessageBusEvent> builder)
    {
        builder.HasKey(e => e.SequenceNumber);
        builder.Property(e => e.PayloadType).HasMaxLength(1700);
        builder.Property(e => e.Created);
        // The property is configured by its name string rather than by a lambda, and its values
        // pass through the injected converter on every read and write.
        builder.Property("Json").HasConversion(converter);
    }
}
