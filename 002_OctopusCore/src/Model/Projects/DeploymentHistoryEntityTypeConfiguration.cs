/*
 * Tells Entity Framework Core to use Id, copied from the deployment's own id, as
 * DeploymentHistory's primary key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentHistoryEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentHistory>
    {
        public void Configure(EntityTypeBuilder<DeploymentHistory> builder)
        {
            builder.HasKey(x => x.Id);
        }
    }
}
