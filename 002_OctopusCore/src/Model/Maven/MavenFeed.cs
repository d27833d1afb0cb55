/*
 * Models a Maven package feed whose credentials, feed URI and download retry settings live in a
 * JsonColumn object rather than in separate columns. Each of these properties reads and writes
 * through Json, and the Change methods are the public way to update the URI and retry values. New
 * feeds start with 5 download attempts and a 10-second retry backoff. The column's DeepClone
 * copies every setting and builds a new SensitiveString for the password.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Maven
{
    public class MavenFeed : Feed, IFeedWithDownloadRetries
    {
        /// <summary>
        /// JsonColumn's initializers repeat these numbers as literals instead of using these
        /// constants.
        /// </summary>
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;

        [JsonConstructor]
        protected MavenFeed() : base(FeedType.Maven)
        {
            Json = new JsonColumn();
        }

        public MavenFeed(SpaceId spaceId, FeedId id, string name, string slug, string feedUri) : base(FeedType.Maven, spaceId, id, name, slug)
        {
            Json = new JsonColumn
            {
                FeedUri = feedUri
            };
        }

        public override string? Username
        {
            get => Json.Username;
            // The null-forgiving operator lets a null username reach the column's non-nullable
            // property.
            protected set => Json.Username = value!;
        }

        public override SensitiveString? Password
        {
            get => Json.Password;
            protected set => Json.Password = value;
        }

        [NotMapped]
        public string? FeedUri
        {
            get => Json.FeedUri;
            // Trims surrounding whitespace, and null stays null. For example, "  abc  " is stored
            // as "abc".
            protected set => Json.FeedUri = value?.Trim();
        }

        [NotMapped]
        public int DownloadAttempts
        {
            get => Json.DownloadAttempts;
            protected set => Json.DownloadAttempts = value;
        }

        [NotMapped]
        public int DownloadRetryBackoffSeconds
        {
            get => Json.DownloadRetryBackoffSeconds;
            protected set => Json.DownloadRetryBackoffSeconds = value;
        }

        protected JsonColumn Json { get; set; }

        public void ChangeFeedUri(string? feedUri)
        {
            FeedUri = feedUri;
        }

        /// <summary>
        /// No range check is made; zero or negative values are stored as given.
        /// </summary>
        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoff(int backoffSeconds)
        {
            DownloadRetryBackoffSeconds = backoffSeconds;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }
            public int DownloadAttempts { get; set; } = 5;
            public int DownloadRetryBackoffSeconds { get; set; } = 10;

            public JsonColumn DeepClone() => new()
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                FeedUri = FeedUri,
                DownloadAttempts = DownloadAttempts,
                DownloadRetryBackoffSeconds = DownloadRetryBackoffSeconds
            };
        }
    }
}
