/*
 * Tells EF Core how to store the bulk deployment's private Json property: the injected converter
 * turns JsonColumn into the stored value and back, and EF uses the comparer to detect changes to
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects.BulkDeployment;

public class BulkDeploymentEntityTypeConfiguration : IEntityTypeConfiguration<Core.Model.Projects.BulkDeployment.BulkDeployment>
{
    private readonly JsonValueConverter<Core.Model.Projects.BulkDeployment.BulkDeployment.JsonColumn> converter;
    private readonly JsonValueComparer<Core.Model.Projects.BulkDeployment.BulkDeployment.JsonColumn> comparer;

    public BulkDeploymentEntityTypeConfiguration(
        JsonValueConverter<Core.Model.Projects.BulkDeployment.BulkDeployment.JsonColumn> converter,
        JsonValueComparer<Core.Model.Projects.BulkDeployment.BulkDeployment.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<Core.Model.Projects.BulkDeployment.BulkDeployment> builder)
    {
        // Addressed by name because the property is private on the entity; the string must match
        // BulkDeployment.Json.
        builder.Property("Json")
            .HasConversion(converter, comparer);
    }
}
