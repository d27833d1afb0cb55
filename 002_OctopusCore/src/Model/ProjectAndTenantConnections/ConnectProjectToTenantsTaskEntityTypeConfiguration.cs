/*
 * Tells Entity Framework Core how to persist the connect-project-to-tenants task. The task's JSON
 * state is stored through an injected converter and comparer, and DataVersion serves as a row
 * version for concurrency checks.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.ProjectAndTenantConnections
{
    public class ConnectProjectToTenantsTaskEntityTypeConfiguration : IEntityTypeConfiguration<ConnectProjectToTenantsTask>
    {
        private readonly JsonValueConverter<ConnectProjectToTenantsTask.JsonData> jsonValueConverter;
        private readonly JsonValueComparer<ConnectProjectToTenantsTask.JsonData> jsonValueComparer;

        public ConnectProjectToTenantsTaskEntityTypeConfiguration(
            JsonValueConverter<ConnectProjectToTenantsTask.JsonData> jsonValueConverter,
            JsonValueComparer<ConnectProjectToTenantsTask.JsonData> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<ConnectProjectToTenantsTask> builder)
        {
            // The property is named by string because Json is protected and cannot be reached by a
            // lambda from here. The comparer lets changes inside the JsonData object be detected.
            builder.Property("Json").HasConversion(jsonValueConverter, jsonValueComparer);
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
