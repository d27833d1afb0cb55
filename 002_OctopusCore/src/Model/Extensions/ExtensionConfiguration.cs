/*
 * Defines an extension's configuration document, which holds its settings as a raw JSON string.
 * Its Entity Framework Core mapping stores that string in a Json column. It also makes Name and
 * ExtensionAuthor optional, capped at 1000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Extensions
{
    public class ExtensionConfiguration : ExtensionConfigurationDocument, IContributeAuditFilterDocumentTypes
    {
        public ExtensionConfiguration(string id, string json) : base(id)
        {
            Json = json;
        }

        public string Json { get; set; }

        /// <summary>
        /// Names the single audit filter document type key that this document contributes.
        /// </summary>
        [JsonIgnore] public static string[] AuditFilterDocumentTypeKeys { get; } = ["authentication"];
    }

    public class ExtensionConfigurationEntityTypeConfiguration : IEntityTypeConfiguration<ExtensionConfiguration>
    {
        public void Configure(EntityTypeBuilder<ExtensionConfiguration> builder)
        {
            builder.Property(c => c.Json).HasColumnName(nameof(ExtensionConfiguration.Json));

            builder.Property(c => c.Name).IsRequired(false).HasMaxLength(1000);
            builder.Property(c => c.ExtensionAuthor).IsRequired(false).HasMaxLength(1000);
        }
    }
}
