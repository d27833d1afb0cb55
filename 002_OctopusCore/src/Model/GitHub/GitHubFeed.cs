/*
 * Models a package feed of the GitHub type. Its credentials, URI and download retry settings are
 * kept together in one JSON column object rather than in separate mapped columns. Each public
 * property forwards to that object, and the Change methods write through the protected setters, so
 * edits always land in Json. DeepClone copies the object field by field and rebuilds the password
 * through ToSensitiveString.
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

namespace Octopus.Core.Model.GitHub
{
    public class GitHubFeed : Feed, IFeedWithDownloadRetries, IFeedWithUri
    {
        /// <summary>
        /// Defaults applied whenever a new JsonColumn is created: five download attempts and a
        /// ten-second retry back-off.
        /// </summary>
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;

        [JsonConstructor]
        protected GitHubFeed() : base(FeedType.GitHub)
        {
        }

        public GitHubFeed(SpaceId spaceId, FeedId id, string name, string slug)
            : base(FeedType.GitHub, spaceId, id, name, slug)
        {
        }
        // Json is protected because we need its setter for AutoMapper
        protected JsonColumn Json { get; set; } = new();
        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }

            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;

            /// <summary>
            /// Copies each field. The password is rebuilt from its plain value via
            /// ToSensitiveString, and a null password stays null.
            /// </summary>
            public JsonColumn DeepClone() => new()
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                FeedUri = FeedUri,
                DownloadAttempts = DownloadAttempts,
                DownloadRetryBackoffSeconds =DownloadRetryBackoffSeconds
            };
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
        public override string Username
        {
            get => Json.Username;
            protected set => Json.Username = value;
        }

        [NotMapped]
        public override SensitiveString? Password
        {
            get => Json.Password;
            protected set => Json.Password = value;
        }

        [NotMapped]
        public string? FeedUri
        {
            get => Json.FeedUri;
            // Surrounding whitespace is trimmed on every write, so a URI pasted with a trailing
            // space or newline is stored without it; null stays null.
            protected set => Json.FeedUri = value?.Trim();
        }

        /// <summary>
        /// No range check is made here, so zero or negative values are stored exactly as given.
        /// </summary>
        public void ChangeDownloadAttempts(int attempts)
        {
            DownloadAttempts = attempts;
        }

        public void ChangeDownloadRetryBackoff(int backoffSeconds)
        {
            DownloadRetryBackoffSeconds = backoffSeconds;
        }

        public void ChangeFeedUri(string feedUri)
        {
            FeedUri = feedUri;
        }
    }
}
