/*
 * Maps DeploymentSettings to EF Core. Id is the key, stored as a string of at most 50 characters
 * through the identifier converter below. The protected Json column goes through the injected
 * converter and comparer, and DataVersion is a store-generated row version. The converter writes
 * only DeploymentSettingsDatabaseId values and reads every stored string back as that kind, so
 * Git-backed settings cannot be saved through this mapping.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentSettingsEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentSettings>
    {
        readonly JsonValueConverter<DeploymentSettings.JsonColumn> converter;
        readonly JsonValueComparer<DeploymentSettings.JsonColumn> comparer;

        public DeploymentSettingsEntityTypeConfiguration(JsonValueConverter<DeploymentSettings.JsonColumn> converter, JsonValueComparer<DeploymentSettings.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<DeploymentSettings> builder)
        {
            builder
                .HasKey(x => x.Id);

            builder
                .Property(x => x.Id)
                .HasMaxLength(50)
                .HasConversion<DeploymentSettingsIdentifierValueConverter>();

            // The property is addressed by name because Json is protected on the entity; the
            // comparer makes EF notice changes made inside the same column object.
            builder.Property("Json").HasConversion(converter, comparer);

            // IsRowVersion makes the store generate DataVersion on insert and update, and the next
            // call turns off its use as a concurrency token, so saves are not rejected when the
            // version read earlier no longer matches. The order matters: calling IsRowVersion last
            // would switch the token back on.
            builder.Property(d => d.DataVersion).IsRowVersion();

            builder.Property(d => d.DataVersion)
                .IsConcurrencyToken(false);
        }
    }

    public class DeploymentSettingsIdentifierValueConverter : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DeploymentSettingsIdentifier, string>
    {
        public DeploymentSettingsIdentifierValueConverter() : base(v => WriteDatabase(v), v => ReadDatabase(v))
        {
        }

        private static string WriteDatabase(DeploymentSettingsIdentifier identifier)
        {
            // Any other identifier kind throws an InvalidOperationException naming its runtime
            // type.
            return identifier switch
            {
                DeploymentSettingsDatabaseId databaseId => databaseId.Value,
                _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
            };
        }

        private static DeploymentSettingsIdentifier ReadDatabase(string value)
        {
            return new DeploymentSettingsDatabaseId(value);
        }
    }
}
