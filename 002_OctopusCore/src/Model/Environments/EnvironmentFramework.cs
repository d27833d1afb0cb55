using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.EnvironmentTags;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Environments;

internal class DeploymentEnvironmentBaseEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentEnvironmentBase>
{
    /// <summary>
    /// Slug column length limit at the database level.
    /// </summary>
    public const int SlugMaxLength = 210;

    private const string EnvironmentId = nameof(EnvironmentId);

    public void Configure(EntityTypeBuilder<DeploymentEnvironmentBase> builder)
    {
        builder.Property(d => d.Slug)
            .HasMaxLength(SlugMaxLength);

        builder.Property(d => d.DataVersion)
            .IsRowVersion();

        // Indicates that either a static, parent or ephemeral environment can be stored in the DeploymentEnvironmentBase table
        builder.HasDiscriminator(d => d.Type)
            .HasValue<StaticDeploymentEnvironment>(DeploymentEnvironmentType.Static)
            .HasValue<ParentDeploymentEnvironment>(DeploymentEnvironmentType.Parent)
            .HasValue<EphemeralDeploymentEnvironment>(DeploymentEnvironmentType.Ephemeral);

        // Tags are owned rows in their own table, keyed by environment and tag id, so a tag
        // appears at most once per environment.
        builder.OwnsMany(x => x.Tags,
            tag =>
            {
                // Due to limitations with owned types, the parent key name must be called Environment Id
                tag.HasKey(EnvironmentId,
                    nameof(EnvironmentTag.TagId));

                // This means that the parent navigation is shadow property while underlying database field still exists
                tag.WithOwner().HasForeignKey(EnvironmentId);
                // Indexed on TagId to find environments by tag.
                tag.HasIndex(nameof(EnvironmentTag.TagId));
            }
        );
    }
}

internal class StaticDeploymentEnvironmentEntityTypeConfiguration(JsonValueConverter<StaticDeploymentEnvironment.JsonColumn> converter, JsonValueComparer<StaticDeploymentEnvironment.JsonColumn> comparer) : IEntityTypeConfiguration<StaticDeploymentEnvironment>
{
    public void Configure(EntityTypeBuilder<StaticDeploymentEnvironment> builder)
    {
        // Mapped into the shared base table rather than its own table.
        builder.HasBaseType<DeploymentEnvironmentBase>();

        // Static environment settings outside the mapped columns are stored as JSON in a single
        // column.
        builder.Property("Json")
            .HasColumnName("Json")
            .HasConversion(converter, comparer);

        // Custom field values are owned rows keyed by their Id, like CustomField.Values.
        builder.OwnsMany(x => x.CustomFields, b =>
        {
            b.WithOwner().HasForeignKey(EnvironmentId);
            b.HasKey(nameof(EnvironmentCustomFieldValue.Id));
        });
    }

    private const string EnvironmentId = nameof(EnvironmentId);
}

internal class ParentDeploymentEnvironmentEntityTypeConfiguration(JsonValueConverter<ParentDeploymentEnvironment.JsonColumn> converter, JsonValueComparer<ParentDeploymentEnvironment.JsonColumn> comparer) : IEntityTypeConfiguration<ParentDeploymentEnvironment>
{
    public void Configure(EntityTypeBuilder<ParentDeploymentEnvironment> builder)
    {
        builder.HasBaseType<DeploymentEnvironmentBase>();

        // Parent environments use the same Json column with their own column type.
        builder.Property("Json")
            .HasColumnName("Json")
            .HasConversion(converter, comparer);
    }
}
