/*
 * Configures how the persistence layer stores a recovery agent conversation. Id is the key,
 * DataVersion is a row version used for concurrency checks, and the private Json property is saved
 * as one string column. The JSON converter and comparer come in through the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.RecoveryAgent
{
    public class RecoveryAgentConversationEntityTypeConfiguration : IEntityTypeConfiguration<RecoveryAgentConversation>
    {
        readonly JsonValueConverter<RecoveryAgentConversation.JsonColumn> converter;
        readonly JsonValueComparer<RecoveryAgentConversation.JsonColumn> comparer;

        public RecoveryAgentConversationEntityTypeConfiguration(
            JsonValueConverter<RecoveryAgentConversation.JsonColumn> converter,
            JsonValueComparer<RecoveryAgentConversation.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<RecoveryAgentConversation> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.DataVersion).IsRowVersion();

            // The string name is needed because the property is private. The comparer lets change
            // tracking notice edits made inside the JsonColumn object, such as a replaced events
            // array.
            builder.Property<RecoveryAgentConversation.JsonColumn>("Json")
                .HasConversion<string>(
                    converter,
                    comparer);
        }
    }
}
