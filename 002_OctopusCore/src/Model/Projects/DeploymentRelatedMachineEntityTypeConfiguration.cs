/*
 * Registers DeploymentRelatedMachine with EF Core without adding any settings, so its mapping
 * comes only from EF conventions and attributes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentRelatedMachineEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentRelatedMachine>
    {
        public void Configure(EntityTypeBuilder<DeploymentRelatedMachine> builder)
        {
        }
    }
}
