/*
 * Maps ProcessTemplateVersion to the database with Entity Framework Core. Its process template
 * snapshot is owned by the version row, and the snapshot's steps and parameters are stored as one
 * JSON column through the injected converter and comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Persistence.Database.EntityConfigurations
{
    public class ProcessTemplateVersionEntityTypeConfiguration : IEntityTypeConfiguration<ProcessTemplateVersion>
    {
        private readonly JsonValueConverter<ProcessTemplateSnapshot.JsonColumn> _processTemplateConverter;
        private readonly JsonValueComparer<ProcessTemplateSnapshot.JsonColumn> _processTemplateValueComparer;
        
        public ProcessTemplateVersionEntityTypeConfiguration(
            JsonValueConverter<ProcessTemplateSnapshot.JsonColumn> jsonConverter,
            JsonValueComparer<ProcessTemplateSnapshot.JsonColumn> jsonValueComparer)
        {
            _processTemplateConverter = jsonConverter;
            _processTemplateValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<ProcessTemplateVersion> builder)
        {
            builder.HasKey(p => p.Id);

            builder.OwnsOne(p => p.ProcessTemplate, p =>
            {
                // The name string is needed because Json is private. The comparer lets EF detect
                // changes made inside the JSON object, not only when the reference is replaced.
                p.Property(ProcessTemplateSnapshot.JsonPropertyName)
                    .HasConversion(_processTemplateConverter, _processTemplateValueComparer);

                // Icon is a nested owned type, so its fields live with the snapshot rather than in
                // a separate entity.
                p.OwnsOne(s => s.Icon);
            });
            
            // DataVersion acts as a database-generated concurrency token: an update fails if the
            // row changed since it was read.
            builder.Property(p => p.DataVersion).IsRowVersion();
        }
    }
}
