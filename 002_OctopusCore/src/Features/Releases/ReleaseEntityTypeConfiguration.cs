/*
 * Maps the Release entity for Entity Framework Core. It caps the lengths of the id and snapshot-id
 * columns and converts the deployment process snapshot id. It sets up DataVersion as a
 * store-generated row version and stores the nested JSON object through the injected converter and
 * comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases
{
    public class ReleaseEntityTypeConfiguration : IEntityTypeConfiguration<Release>
    {
        readonly JsonValueConverter<Release.JsonColumn> jsonValueConverter;
        readonly JsonValueComparer<Release.JsonColumn> jsonValueComparer;

        public ReleaseEntityTypeConfiguration(JsonValueConverter<Release.JsonColumn> jsonValueConverter,
            JsonValueComparer<Release.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Release> builder)
        {
            builder.Property(x => x.Id).HasMaxLength(150);
            builder.Property(x => x.ProjectVariableSetSnapshotId).HasMaxLength(Release.ProjectVariableSetSnapshotIdMaxLength);
            builder.Property(x => x.ProjectDeploymentProcessSnapshotId).HasMaxLength(Release.ProjectDeploymentProcessSnapshotIdMaxLength).HasConversion<DeploymentProcessIdentifierValueConverter>();

            // IsRowVersion would also make DataVersion a concurrency token;
            // IsConcurrencyToken(false) removes that, so the value is still generated by the store
            // but a mismatch does not cause an update to be rejected.
            builder.Property(x => x.DataVersion).IsRowVersion().IsConcurrencyToken(false);

            // The Json property is protected, so it is configured by name instead of by lambda; EF
            // Core change tracking uses the comparer to decide whether the column changed.
            builder.Property(Release.JsonColumnName)
                .HasConversion(jsonValueConverter, jsonValueComparer);

        }
    }
}
