/*
 * Configures how the Machine hierarchy is stored through Entity Framework Core.
 * Table-per-concrete-type mapping gives each machine subclass its own table. DataVersion is
 * generated by the database as a row version but is not used as an optimistic concurrency check.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Machines
{
    public class MachineEntityTypeConfiguration : IEntityTypeConfiguration<Machine>
    {
        private readonly JsonValueComparer<DeploymentTargetJsonColumn> comparer;

        public MachineEntityTypeConfiguration(JsonValueComparer<DeploymentTargetJsonColumn> comparer)
        {
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<Machine> builder)
        {
            builder.UseTpcMappingStrategy();

            builder
                .Property(m => m.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);
        }
    }
}
