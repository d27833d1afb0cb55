/*
 * Gives each project-to-library-variable-set link a composite key so a pair is stored once, and
 * indexes LibraryVariableSetId to find the projects that include a given set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects
{
    internal class ProjectLibraryVariableSetEntityTypeConfiguration : IEntityTypeConfiguration<ProjectLibraryVariableSet>
    {
        public void Configure(EntityTypeBuilder<ProjectLibraryVariableSet> builder)
        {
            builder.HasKey(plvs => new { plvs.ProjectId, plvs.LibraryVariableSetId });
            builder.HasIndex(plvs => plvs.LibraryVariableSetId);
        }
    }
}
