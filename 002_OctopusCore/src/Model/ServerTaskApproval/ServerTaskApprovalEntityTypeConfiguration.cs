/*
 * Configures the EF Core mapping for ServerTaskApproval. DataVersion becomes a row version for
 * optimistic concurrency, and the private Json property is stored through an injected JSON value
 * converter, with an injected comparer for change detection.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.ServerTaskApproval
{
    internal class ServerTaskApprovalEntityTypeConfiguration : IEntityTypeConfiguration<ServerTaskApproval>
    {
        private readonly JsonValueConverter<ServerTaskApproval.JsonColumn> jsonValueConverter;
        private readonly JsonValueComparer<ServerTaskApproval.JsonColumn> jsonValueComparer;

        public ServerTaskApprovalEntityTypeConfiguration(
            JsonValueConverter<ServerTaskApproval.JsonColumn> jsonValueConverter,
            JsonValueComparer<ServerTaskApproval.JsonColumn> jsonValueComparer
            )
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }
        public void Configure(EntityTypeBuilder<ServerTaskApproval> builder)
        {
            builder.Property(e => e.DataVersion).IsRowVersion();

            // The property is named by string because Json is private and no lambda can reach it.
            // The comparer lets EF notice in-place edits to the nested object, which reference
            // comparison would miss.
            builder.Property("Json").HasConversion(jsonValueConverter, jsonValueComparer);
        }
    }
}
