/*
 * Defines the built-in package feed, which keeps its own settings (package retention, repository
 * sync and the download retry policy) in one nested object persisted as a single JSON column,
 * along with the EF Core mapping that stores that object. The public settings properties are
 * unmapped pass-throughs to the nested object, and each Change* method writes through them, so
 * every update lands in Json. The entity configuration binds the nested object to the JSON column
 * through an injected converter and comparer. Packages from this feed can be acquired only by the
 * server.
 */
using Octopus.Core.Model.Environments;
using Octopus.Data.Model;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Packages;
using Octopus.Core.Validation;
using Octopus.Core.Resources;
using Octopus.Data.Model.Cloning;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds
{
    public class BuiltInFeed : Feed, IFeedWithDownloadRetries
    {
        /// <summary>
        /// Serialized shape of the JSON column; DeepClone copies each field and rebuilds the
        /// password through ToSensitiveString instead of copying the reference, so the clone does
        /// not share the password object with the original.
        /// </summary>
        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public int? DeleteUnreleasedPackagesAfterDays { get; set; } = null;
            public bool? DeletePackagesAssociatedWithReleases { get; set; } = null;
            public bool IsBuiltInRepoSyncEnabled { get; set; } = false;
            /// <summary>
            /// A new column object starts with 5 attempts and a 10-second backoff, taken from the
            /// static defaults below.
            /// </summary>
            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;

            public JsonColumn DeepClone() => new()
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                DeleteUnreleasedPackagesAfterDays = DeleteUnreleasedPackagesAfterDays,
                DeletePackagesAssociatedWithReleases = DeletePackagesAssociatedWithReleases,
                IsBuiltInRepoSyncEnabled = IsBuiltInRepoSyncEnabled,
                DownloadAttempts = DownloadAttempts,
                DownloadRetryBackoffSeconds = DownloadRetryBackoffSeconds
            };
        }

        /// <summary>
        /// Protected, so the configuration below maps it by the string name "Json"; every settings
        /// property reads and writes this one instance.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();

        public static readonly int DefaultDownloadAttempts = 5;
        public static readonly int DefaultDownloadRetryBackoffSeconds = 10;

        // Required by EF Core
        protected BuiltInFeed() : base(FeedType.BuiltIn) { }
        public BuiltInFeed(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CalvaDor.MessageContracts.Features.Feeds.FeedId id, string name, string slug) : base(FeedType.BuiltIn, spaceId, id, name, slug) { }

        [NotMapped]
        public int? DeleteUnreleasedPackagesAfterDays { get => Json.DeleteUnreleasedPackagesAfterDays; protected set => Json.DeleteUnreleasedPackagesAfterDays = value; }

        [NotMapped]
        public bool IsBuiltInRepoSyncEnabled { get => Json.IsBuiltInRepoSyncEnabled; protected set => Json.IsBuiltInRepoSyncEnabled = value; }

        [NotMapped]
        public bool? DeletePackagesAssociatedWithReleases { get => Json.DeletePackagesAssociatedWithReleases; protected set => Json.DeletePackagesAssociatedWithReleases = value; }

        /// <summary>
        /// Kept out of Newtonsoft serialization of the feed object; the value still persists inside
        /// the Json column.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public int DownloadAttempts { get => Json.DownloadAttempts; protected set => Json.DownloadAttempts = value; }

        [NotMapped]
        [JsonIgnore]
        public int DownloadRetryBackoffSeconds { get => Json.DownloadRetryBackoffSeconds; protected set => Json.DownloadRetryBackoffSeconds = value; }
        
        /// <summary>
        /// Overrides the base options, which also allow the execution target.
        /// </summary>
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => [PackageAcquisitionLocation.Server];

        public void ChangeDeleteUnreleasedPackagesAfterDays(int? value)
        {
            DeleteUnreleasedPackagesAfterDays = value;
        }

        public void ChangeIsBuiltInRepoSyncEnabled(bool enabled)
        {
            IsBuiltInRepoSyncEnabled = enabled;
        }

        public void ChangeDeletePackagesAssociatedWithReleases(bool? value)
        {
            DeletePackagesAssociatedWithReleases = value;
        }

        /// <summary>
        /// Stores the value as given with no range check, so zero or negative attempts are not
        /// rejected here.
        /// </summary>
        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoffSeconds(int seconds)
        {
            DownloadRetryBackoffSeconds = seconds;
        }
    }

    internal class BuiltInFeedEntityTypeConfiguration : IEntityTypeConfiguration<BuiltInFeed>
    {
        private readonly JsonValueConverter<BuiltInFeed.JsonColumn> converter;
        private readonly JsonValueComparer<BuiltInFeed.JsonColumn> comparer;

        public BuiltInFeedEntityTypeConfiguration(JsonValueConverter<BuiltInFeed.JsonColumn> converter, JsonValueComparer<BuiltInFeed.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<BuiltInFeed> builder)
        {
            builder.HasBaseType<Feed>();
            
            // The comparer lets change tracking detect edits made inside the same JsonColumn
            // instance, which is what the Change* methods do, instead of relying on the reference
            // alone.
            builder
                .Property("Json")
                .HasColumnName("JSON")
                .HasConversion(converter, comparer);
        }
    }
}
