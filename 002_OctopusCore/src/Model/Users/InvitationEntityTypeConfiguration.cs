using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Users
{
    // The Invitation/"InvitiationAddTeam" entity configuration is separate from the Domain model so that the model can be in Core rather than Server
    // which does not have access to the EF Core assembly.
    internal class InvitationEntityTypeConfiguration : IEntityTypeConfiguration<Invitation>
    {
        public void Configure(EntityTypeBuilder<Invitation> builder)
        {
            // Team links are stored as owned rows in their own table and have no life apart from
            // their invitation.
            builder.OwnsMany(invitation => invitation.AddToTeams);
        }
    }
}
