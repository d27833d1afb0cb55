/*
 * A feed that sets its type to BuiltIn. It carries repository-sync and unreleased-package cleanup
 * settings, plus download retry values that are kept out of its JSON form.
 */
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Feed
{
    public class BuiltInFeed : Feed, IFeedWithDownloadRetries
    {
        [MappingConstructor]
        BuiltInFeed()
        {
        }

        [JsonConstructor]
        public BuiltInFeed(string spaceId) : base(spaceId)
 #pragma warning disable 618
   	    {
            FeedType = FeedType.BuiltIn;
        }
   #pragma warning restore 618

        public static readonly int DefaultDownloadAttempts = 5;
        public static readonly int DefaultDownloadRetryBackoffSeconds = 10;

        public bool IsBuiltInRepoSyncEnabled { get; set; } = true;

        public int? DeleteUnreleasedPackagesAfterDays { get; set; }

        /// <summary>
        /// This is left out of JSON, so a deserialized instance keeps the initializer value
        /// DefaultDownloadAttempts (5) instead of any stored figure; the backoff below behaves the
        /// same way with 10 seconds.
        /// </summary>
        [JsonIgnore]
        public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;

        [JsonIgnore]
        public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;
    }
}
