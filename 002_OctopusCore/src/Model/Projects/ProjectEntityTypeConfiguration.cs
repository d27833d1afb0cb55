/*
 * Configures how EF Core stores Project: length limits on name, slug and variable set id, a
 * database-generated row version, JSON-shaped properties stored through injected converter and
 * comparer pairs, owned tag rows, and library variable set link rows. The four converters and
 * comparers arrive through the constructor and are used only inside Configure, so they must be
 * ready before the model is built.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.ProjectTags;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects
{
    internal class ProjectEntityTypeConfiguration : IEntityTypeConfiguration<Project>
    {
        readonly JsonValueConverter<Project.JsonColumn> jsonConverter;
        readonly JsonValueComparer<Project.JsonColumn> jsonComparer;
        readonly JsonValueConverter<FeatureToggleClientIdentifierSigningKey> featureToggleClientIdentifierSigningKeyConverter;
        readonly JsonValueComparer<FeatureToggleClientIdentifierSigningKey> featureToggleClientIdentifierSigningKeyComparer;

        public ProjectEntityTypeConfiguration(
            JsonValueConverter<Project.JsonColumn> jsonConverter,
            JsonValueComparer<Project.JsonColumn> jsonComparer,
            JsonValueConverter<FeatureToggleClientIdentifierSigningKey> featureToggleClientIdentifierSigningKeyConverter,
            JsonValueComparer<FeatureToggleClientIdentifierSigningKey> featureToggleClientIdentifierSigningKeyComparer
        )
        {
            this.jsonConverter = jsonConverter;
            this.jsonComparer = jsonComparer;
            this.featureToggleClientIdentifierSigningKeyConverter = featureToggleClientIdentifierSigningKeyConverter;
            this.featureToggleClientIdentifierSigningKeyComparer = featureToggleClientIdentifierSigningKeyComparer;
        }

        public void Configure(EntityTypeBuilder<Project> builder)
        {
            builder.Property(p => p.Name).HasMaxLength(200);
            builder.Property(p => p.Slug).HasMaxLength(210);
            builder.Property(p => p.VariableSetId).HasMaxLength(150);
            builder.Property(p => p.DeploymentProcessId);
            // IsRowVersion marks the column as generated on every update, and
            // IsConcurrencyToken(false) then removes it from the update's WHERE check, so a stale
            // DataVersion never makes an update fail.
            builder.Property(p => p.DataVersion).IsRowVersion().IsConcurrencyToken(false);

            // Both signing key properties share one converter and comparer pair; the comparer lets
            // change tracking notice edits inside a key object, not just a replaced reference.
            builder.Property("PrimaryFeatureToggleClientIdentifierSigningKey")
                .HasConversion(featureToggleClientIdentifierSigningKeyConverter, featureToggleClientIdentifierSigningKeyComparer);
            builder.Property("ExpiringFeatureToggleClientIdentifierSigningKey")
                .HasConversion(featureToggleClientIdentifierSigningKeyConverter, featureToggleClientIdentifierSigningKeyComparer);

            builder.Property("Json")
                .HasConversion(jsonConverter, jsonComparer);

            builder.OwnsMany<ProjectTag>(
                x => x.Tags,
                tag =>
                {
                    // The composite key allows each tag at most once per project, and the TagId
                    // index serves lookups of projects by tag.
                    tag.HasKey(nameof(ProjectTag.ProjectId), nameof(ProjectTag.TagId));
                    tag.WithOwner().HasForeignKey(nameof(ProjectTag.ProjectId));
                    tag.HasIndex(nameof(ProjectTag.TagId));
                });

            // Deleting a project deletes its link rows; AutoInclude below loads them with every
            // Project query without an explicit Include.
            builder.HasMany<ProjectLibraryVariableSet>(x => x.LibraryVariableSets)
                .WithOne()
                .HasForeignKey(plvs => plvs.ProjectId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.Navigation(x => x.LibraryVariableSets)
                    .AutoInclude();
        }
    }
}
