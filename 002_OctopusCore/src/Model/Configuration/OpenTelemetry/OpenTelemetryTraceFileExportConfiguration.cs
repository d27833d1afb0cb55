/*
 * Holds the trace file export settings in a single configuration document, keeping the values in a
 * nested JsonData object that the entity mapping stores through a JSON converter and comparer.
 * EffectiveValues returns the stored values only once the document is flagged as user-modified.
 * Until then it returns the built-in defaults: disabled, 500 MB and 0 retention days. ChangeValues
 * sets all three values and the flag in one call, so after it runs, reads return the stored
 * values.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Configuration.OpenTelemetry
{
    public partial class OpenTelemetryTraceFileExportConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// A fixed id that the store also uses, so only one document of this kind exists.
        /// </summary>
        public const string SingletonId = "opentelemetry-trace-file-export";

        JsonData Json { get; } = new();

        const bool DefaultEnabledValue = false;
        const int DefaultMaxStorageSizeMegabytesValue = 500;
        const int DefaultRetentionDaysValue = 0;

        public OpenTelemetryTraceFileExportConfiguration() : base(SingletonId)
        {
        }

        /// <summary>
        /// Setting this to false directly switches EffectiveValues back to the defaults but keeps
        /// the stored numbers. Setting it to true without calling ChangeValues exposes whatever
        /// JsonData holds, which is false and zeros on a new document.
        /// </summary>
        [NotMapped]
        public bool IsUserModified
        {
            get => Json.IsUserModified;
            set => Json.IsUserModified = value;
        }

        /// <summary>
        /// On a fresh document the flag is false, so this returns Values(false, 500, 0). After
        /// ChangeValues(true, 100, 7), it returns Values(true, 100, 7).
        /// </summary>
        [NotMapped]
        public Values EffectiveValues => Json.IsUserModified ? new Values(
            Json.Enabled,
            Json.MaxStorageSizeMegabytes,
            Json.RetentionDays
        ) : new Values(
            DefaultEnabledValue,
            DefaultMaxStorageSizeMegabytesValue,
            DefaultRetentionDaysValue
        );

        public void ChangeValues(bool enabled, int maxStorageSizeMegabytes, int retentionDays)
        {
            Json.IsUserModified = true;
            Json.Enabled = enabled;
            Json.MaxStorageSizeMegabytes = maxStorageSizeMegabytes;
            Json.RetentionDays = retentionDays;
        }

        public static CacheKeyId CacheKeyId { get; } = new("OpenTelemetryTraceFileExportConfiguration");

        public record Values(bool Enabled, int MaxStorageSizeMegabytes, int RetentionDays);

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            public bool IsUserModified { get; set; }
            public bool Enabled { get; set; }
            public int MaxStorageSizeMegabytes { get; set; }
            public int RetentionDays { get; set; }
        }
    }

    /// <summary>
    /// Reuses the base configuration mapping and hands it the JSON converter and comparer for
    /// JsonData. The comparer is what lets EF Core detect changes inside the nested object.
    /// </summary>
    public class OpenTelemetryTraceFileExportConfigurationEntityTypeConfiguration(
        JsonValueConverter<OpenTelemetryTraceFileExportConfiguration.JsonData> converter,
        JsonValueComparer<OpenTelemetryTraceFileExportConfiguration.JsonData> comparer)
        : ConfigurationEntityTypeConfiguration<OpenTelemetryTraceFileExportConfiguration, OpenTelemetryTraceFileExportConfiguration.JsonData>(
            converter, comparer);
}
