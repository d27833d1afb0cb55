/*
 * Maps ProjectGroup with Id as primary key and DataVersion as a row version, which EF Core
 * generates on update and, unlike Project's, also checks as a concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects
{
    internal class ProjectGroupEntityTypeConfiguration : IEntityTypeConfiguration<ProjectGroup>
    {
        public void Configure(EntityTypeBuilder<ProjectGroup> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
