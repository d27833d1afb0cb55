/*
 * Maps EventScopePermutation as a keyless entity read from the EventScopePermutations view, so EF
 * Core can query it but never tracks or saves it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Events
{
    public class EventScopePermutationEntityTypeConfiguration : IEntityTypeConfiguration<EventScopePermutation>
    {
        public void Configure(EntityTypeBuilder<EventScopePermutation> builder)
        {
            builder.HasNoKey()
                .ToView("EventScopePermutations");
        }
    }
}
