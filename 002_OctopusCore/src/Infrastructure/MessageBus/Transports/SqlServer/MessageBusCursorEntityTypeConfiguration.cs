/*
 * Entity Framework mapping for MessageBusCursor: Id is the primary key and ConsumerGroupId is
 * limited to 850 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer;

class MessageBusCursorEntityTypeConfiguration : IEntityTypeConfiguration<MessageBusCursor>
{
    public void Configure(EntityTypeBuilder<MessageBusCursor> builder)
    {
        builder.HasKey(c => c.Id);
        builder.Property(c => c.ConsumerGroupId).HasMaxLength(850);
    }
}
