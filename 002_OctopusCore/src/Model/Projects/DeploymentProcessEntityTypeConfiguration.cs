/*
 * Maps DeploymentProcess to EF Core. The key column holds a string of at most 150 characters, and
 * the property named "Json" is stored through the injected JSON converter and comparer. The nested
 * identifier converter reads every stored string back as a DeploymentProcessDatabaseId and writes
 * only that kind of id. A Git id throws on write, so only database-backed processes can be saved
 * through this mapping.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentProcessEntityTypeConfiguration(
        JsonValueConverter<DeploymentProcess.JsonColumn> jsonConverter,
        JsonValueComparer<DeploymentProcess.JsonColumn> jsonValueComparer)
        : IEntityTypeConfiguration<DeploymentProcess>
    {
        public void Configure(EntityTypeBuilder<DeploymentProcess> builder)
        {
            builder.HasKey(d => d.Id);

            builder.Property(d => d.Id)
                .HasMaxLength(150)
                .HasConversion<DeploymentProcessIdentifierValueConverter>();

            // The property is addressed by name rather than by lambda. The comparer makes EF judge
            // changes by the JSON value, so edits made inside the same instance count as
            // modifications instead of being hidden by reference equality.
            builder.Property("Json").HasConversion(jsonConverter, jsonValueComparer);
        }
    }

    public class DeploymentProcessIdentifierValueConverter : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DeploymentProcessIdentifier, string>
    {
        public DeploymentProcessIdentifierValueConverter() : base(v => WriteDatabase(v), v => ReadDatabase(v))
        {
        }

        private static DeploymentProcessIdentifier ReadDatabase(string value)
        {
            return new DeploymentProcessDatabaseId(value);
        }

        private static string WriteDatabase(DeploymentProcessIdentifier identifier)
        {
            // Any other identifier kind, such as DeploymentProcessGitId, fails here with an
            // InvalidOperationException naming its runtime type.
            return identifier switch
            {
                DeploymentProcessDatabaseId databaseId => databaseId.Value,
                _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
            };
        }
    }
}
