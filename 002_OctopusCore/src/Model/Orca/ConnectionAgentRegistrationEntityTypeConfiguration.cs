using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Orca;

public class ConnectionAgentRegistrationEntityTypeConfiguration : IEntityTypeConfiguration<ConnectionAgentRegistration>
{
    public void Configure(EntityTypeBuilder<ConnectionAgentRegistration> builder)
    {
        builder.HasKey(r => r.Id);

        // A save made against a stale DataVersion fails instead of overwriting a newer write.
        builder.Property(r => r.DataVersion)
               .IsRowVersion();
    }
}
