/*
 * Maps ProjectTemplateShare for Entity Framework Core, with Id as the key and DataVersion as the
 * row version used to catch concurrent updates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ProjectTemplates
{
    public class ProjectTemplateShareEntityTypeConfiguration : IEntityTypeConfiguration<ProjectTemplateShare>
    {
        public void Configure(EntityTypeBuilder<ProjectTemplateShare> builder)
        {
            builder.HasKey(p => p.Id);
            builder.Property(f => f.DataVersion).IsRowVersion();

            // Shared spaces are owned rows keyed by share id plus space id, so a space can appear
            // only once per share.
            builder.OwnsMany(x => x.Spaces, b =>
            {
                b.HasKey("ProjectTemplateShareId", "SpaceId"); // Composite key
                b.WithOwner().HasForeignKey("ProjectTemplateShareId");
            });
        }
    }
}
