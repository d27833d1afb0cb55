/*
 * Configures how Entity Framework stores ProjectTriggerExecution: DataVersion acts as a row
 * version for concurrency checks, and the Json property is serialised through an injected JSON
 * value converter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Persistence.Database.EntityConfiguration.ProjectTrigger;

internal class ProjectTriggerExecutionEntityTypeConfiguration : IEntityTypeConfiguration<ProjectTriggerExecution>
{
    private readonly JsonValueConverter<ProjectTriggerExecution.JsonColumn> converter;

    public ProjectTriggerExecutionEntityTypeConfiguration(JsonValueConverter<ProjectTriggerExecution.JsonColumn> converter)
    {
        this.converter = converter;
    }

    public void Configure(EntityTypeBuilder<ProjectTriggerExecution> builder)
    {
        builder.Property(e => e.DataVersion).IsRowVersion();
        // Mapped by name because Json is protected and cannot be reached with a lambda here.
        builder.Property("Json").HasConversion(converter);
    }
}
