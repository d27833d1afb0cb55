using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ProjectTemplates;

partial class ProjectTemplateVariableSetEntityTypeConfiguration
{
    public void Configure(EntityTypeBuilder<ProjectTemplateVariableSet> builder)
    {
        builder.HasKey(v => v.Id);
        // Only database ids can be stored; the converter writes the prefixed slug.
        builder.Property(v => v.Id).HasConversion(new ProjectTemplateVariablesIdentifierValueConverter());
        // Json has no setter, so it is mapped by name onto its backing field.
        builder.Property(nameof(ProjectTemplateVariableSet.Json)).HasConversion(jsonConverter, jsonComparer);
        builder.Property(v => v.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }
}
