using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.NuGet
{
    /// <summary>
    /// A NuGet feed: an HTTP(S) feed, or a local folder or SMB share when the features
    /// configuration allows those. Its credentials, URI, download retry settings and enhanced mode
    /// live in the JSON column.
    /// </summary>
    public class NuGetFeed : Feed, IFeedWithUri, IFeedWithDownloadRetries
    {
        /// <summary>
        /// Initial values of a new JSON column: 5 attempts, 10 seconds of back-off and enhanced
        /// mode off.
        /// </summary>
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;
        public const bool DefaultEnhancedMode = false;

        /// <summary>
        /// Parameterless constructor for JSON deserialization, fixing the feed type to NuGet.
        /// </summary>
        [JsonConstructor]
        protected NuGetFeed() : base(FeedType.NuGet)
        {
        }

        /// <summary>
        /// This constructor only trims the address through the setter; the scheme check in
        /// ChangeUriAndCredentials is not applied here.
        /// </summary>
        public NuGetFeed(SpaceId spaceId, FeedId id, string name, string slug, string feedUri) : base(FeedType.NuGet, spaceId, id, name, slug)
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
            // Unlike the npm feed, there is no empty-string fallback: the stored value is returned
            // as it is.
            get => Json.FeedUri!;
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

        [NotMapped]
        public bool EnhancedMode
        {
            get => Json.EnhancedMode;
            protected set => Json.EnhancedMode = value;
        }

        public override string GetDescription()
        {
            return $"NuGet feed at {FeedUri}";
        }

        /// <summary>
        /// Sets the address with its credentials. An address that is not HTTP or HTTPS is a local
        /// folder or an SMB share, accepted only while the features configuration allows those.
        /// </summary>
        public void ChangeUriAndCredentials(string feedUri, string? username, string? password, bool isConfigureFeedsWithLocalOrSmbPathsEnabled)
        {
            // The check is made on the untrimmed input and reports the FeedUri property name
            // rather than the parameter name.
            Ensure.IsNotNullOrWhitespace(feedUri, nameof(FeedUri));
            var trimmed = feedUri.Trim();
            var isFeedUrl = trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                            trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // The throw comes before any assignment, so a rejected call leaves the URI, user name
            // and password as they were.
            if (!isFeedUrl && !isConfigureFeedsWithLocalOrSmbPathsEnabled)
                throw new DomainException("Feeds with local or SMB paths are not enabled. Please use an HTTP or HTTPS feed URL, or ask a system administrator to enable local and SMB path feeds.");

            FeedUri = trimmed;
            Username = username;
            // A null password clears the stored one; otherwise the text is wrapped as a sensitive
            // string.
            Password = password?.ToSensitiveString();
        }

        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoff(TimeSpan backoff)
        {
            // The cast drops the fraction, e.g. 2.9 seconds stores 2 and 500 milliseconds stores
            // 0.
            DownloadRetryBackoffSeconds = (int)backoff.TotalSeconds;
        }

        public void ChangeEnhancedMode(bool enhancedMode)
        {
            EnhancedMode = enhancedMode;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }
            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;
            public bool EnhancedMode { get; set; } = DefaultEnhancedMode;

            /// <summary>
            /// Builds a new sensitive string from the password's value so clone and original do not
            /// share it; the remaining fields are copied by assignment.
            /// </summary>
            public JsonColumn DeepClone() => new()
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                FeedUri = FeedUri,
                DownloadAttempts = DownloadAttempts,
                DownloadRetryBackoffSeconds = DownloadRetryBackoffSeconds,
                EnhancedMode = EnhancedMode
            };
        }
    }
}
