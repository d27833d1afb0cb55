/*
 * Models an npm registry feed whose user name, password, URI and download retry settings all live
 * in one nested object stored as a JSON column; the typed properties read and write through it.
 * Setters are protected, so outside the type hierarchy the Change methods are the way to alter the
 * URI and retry settings. DeepClone copies that object field by field and builds a fresh sensitive
 * string for the password.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Npm
{
    /// <summary>
    /// An npm registry feed. Its credentials, URI and download retry settings live in the JSON
    /// column.
    /// </summary>
    public class NpmFeed : Feed, IFeedWithUri, IFeedWithDownloadRetries
    {
        /// <summary>
        /// Initial values of a new JSON column, so a feed built without explicit retry settings
        /// makes 5 attempts with 10 seconds of back-off.
        /// </summary>
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;

        /// <summary>
        /// Parameterless constructor for JSON deserialization; it fixes the feed type to npm and
        /// leaves everything else to the deserializer.
        /// </summary>
        [JsonConstructor]
        protected NpmFeed() : base(FeedType.Npm)
        {
        }

        public NpmFeed(SpaceId spaceId, FeedId id, string name, string slug, string feedUri) : base(FeedType.Npm, spaceId, id, name, slug)
        {
            FeedUri = feedUri;
        }

        protected JsonColumn Json { get; set; } = new();

        public override string? Username
        {
            get => Json.Username;
            protected set => Json.Username = value!;
        }

        public override SensitiveString? Password
        {
            get => Json.Password;
            protected set => Json.Password = value;
        }

        [NotMapped]
        public string FeedUri
        {
            // A URI that was never set reads as an empty string, so GetDescription never prints a
            // null.
            get => Json.FeedUri ?? string.Empty;
            // Values are trimmed on the way in, e.g. " abc " is stored as "abc"; null stays null.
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

        public override string GetDescription()
        {
            return $"npm registry at {FeedUri}";
        }

        public void ChangeFeedUri(string feedUri)
        {
            FeedUri = feedUri;
        }

        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoff(int backoffSeconds)
        {
            // The back-off is given as a whole number of seconds and stored unchanged.
            DownloadRetryBackoffSeconds = backoffSeconds;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }
            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;

            /// <summary>
            /// A new sensitive string is built from the password's value so the clone holds its own
            /// password object; the other fields are strings and ints copied by assignment.
            /// </summary>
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
