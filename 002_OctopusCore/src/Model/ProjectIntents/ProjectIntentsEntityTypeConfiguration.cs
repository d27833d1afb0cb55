/*
 * Configures Entity Framework Core storage for ProjectIntents. The intent record is serialized
 * through an injected JSON converter, and DataVersion is marked as a row version for concurrency
 * checks.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.ProjectIntents
{
    internal class ProjectIntentsEntityTypeConfiguration : IEntityTypeConfiguration<ProjectIntents>
    {
        private readonly JsonValueConverter<ProjectIntents.JsonColumn> converter;

        public ProjectIntentsEntityTypeConfiguration(JsonValueConverter<ProjectIntents.JsonColumn> converter)
        {
            this.converter = converter;
        }

        public void Configure(EntityTypeBuilder<ProjectIntents> builder)
        {
            // The property is named by string because Json is not public. Only a converter is
            // supplied here, with no value comparer.
            builder.Property("Json").HasConversion(converter);
            builder.Property(e => e.DataVersion).IsRowVersion();
        }
    }
}
