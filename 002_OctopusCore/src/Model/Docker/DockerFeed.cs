/*
 * Base model for container registry feeds, covering connection settings, credentials and download
 * retry settings. Each of these properties is NotMapped and forwards to one JsonColumn object, so
 * registry-specific subclasses store their extra data, such as OIDC details, in the same column.
 * Subclasses override FeedTypeDescription to change the text that GetDescription builds. The two
 * retry values are range-checked in their Change methods and rejected with a DomainException.
 * Other values are stored as given, except that FeedUri is trimmed. IContainerRegistryFeed exposes
 * only the feed URI, which is what image naming needs.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Storage.User;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Docker
{

    public class DockerFeed : Feed, IContainerRegistryFeed, IFeedWithDownloadRetries
    {
        /// <summary>
        /// A new JsonColumn starts with these defaults. The Min and Max constants are the inclusive
        /// limits the Change methods enforce, so 5 attempts with a 10 second backoff sits inside 1
        /// to 5 and 0 to 3600.
        /// </summary>
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;
        public const int MinDownloadAttempts = 1;
        public const int MaxDownloadAttempts = 5;
        public const int MinDownloadRetryBackoffSeconds = 0;
        public const int MaxDownloadRetryBackoffSeconds = 3600;

        /// <summary>
        /// Virtual, so a subclass can supply its own column; the single instance starts with the
        /// JsonColumn defaults.
        /// </summary>
        protected virtual JsonColumn Json { get; set; } = new JsonColumn();

        protected DockerFeed() : base(FeedType.Docker)
        {
        }

        protected DockerFeed(FeedType feedType) : base(feedType)
        {
        }

        public DockerFeed(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CalvaDor.MessageContracts.Features.Feeds.FeedId id, string name, string slug) : base(FeedType.Docker, spaceId, id, name, slug)
        {
        }

        protected DockerFeed(FeedType feedType, CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CalvaDor.MessageContracts.Features.Feeds.FeedId id, string name, string slug) : base(feedType, spaceId, id, name, slug)
        {
        }

        [NotMapped]
        public int DownloadAttempts { get => Json.DownloadAttempts; protected set => Json.DownloadAttempts = value; }

        [NotMapped]
        public int DownloadRetryBackoffSeconds { get => Json.DownloadRetryBackoffSeconds; protected set => Json.DownloadRetryBackoffSeconds = value; }

        [NotMapped]
        public override string Username { get => Json.Username; protected set => Json.Username = value; }

        [NotMapped]
        public override SensitiveString? Password { get => Json.Password; protected set => Json.Password = value; }
        [NotMapped]
        public string ApiVersion { get => Json.ApiVersion; protected set => Json.ApiVersion = value; }
        [NotMapped]
        public string RegistryPath { get => Json.RegistryPath; protected set => Json.RegistryPath = value; }

        /// <summary>
        /// Only execution-target acquisition or no acquisition is offered. The property is skipped
        /// by Newtonsoft serialization and builds a new array on each read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => new[] {
            PackageAcquisitionLocation.ExecutionTarget,
            PackageAcquisitionLocation.NotAcquired
        };

        [NotMapped]
        public string? FeedUri
        {
            get => Json.FeedUri;
            // Leading and trailing whitespace is trimmed on write, so a value padded with spaces
            // is stored without them, and null stays null.
            protected set => Json.FeedUri = value?.Trim();
        }

        [Newtonsoft.Json.JsonIgnore]
        protected virtual string FeedTypeDescription => "Docker Registry";

        public override string GetDescription()
        {
            // Example: a feed named "Main" with ApiVersion "v2", FeedUri U and a blank
            // RegistryPath gives "Docker Registry v2 'Main' at U". A non-blank RegistryPath P
            // appends " under P", and a null FeedUri concatenates as empty text.
            return FeedTypeDescription + " " + ApiVersion
                                         + " '" + Name + "' at " + FeedUri + (string.IsNullOrWhiteSpace(RegistryPath)
                                             ? string.Empty
                                             : " under " + RegistryPath);
        }

        public override ICredentials GetCredentials()
        {
            // With no password set, null is passed as the password.
            return new NetworkCredential(Username, Password?.Value);
        }

        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            // The range is inclusive from 1 to 5, so 0 and 6 throw while 1 and 5 are accepted. On
            // failure the stored value stays unchanged.
            if (downloadAttempts < MinDownloadAttempts || downloadAttempts > MaxDownloadAttempts)
                throw new DomainException($"Download attempts must be between {MinDownloadAttempts} and {MaxDownloadAttempts} inclusive.");

            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoffSeconds(int downloadRetryBackoffSeconds)
        {
            // The range is inclusive from 0 to 3600, so 0 is accepted and 3601 throws before
            // anything is stored.
            if (downloadRetryBackoffSeconds < MinDownloadRetryBackoffSeconds || downloadRetryBackoffSeconds > MaxDownloadRetryBackoffSeconds)
                throw new DomainException($"Download retry backoff seconds must be between {MinDownloadRetryBackoffSeconds} and {MaxDownloadRetryBackoffSeconds} inclusive.");

            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
        }

        public void ChangeApiVersion(string apiVersion)
        {
            ApiVersion = apiVersion;
        }

        public void ChangeRegistryPath(string registryPath)
        {
            // Stored without checks. When non-empty, it replaces the URI host as the host segment
            // in DockerImageNaming.
            RegistryPath = registryPath;
        }

        public void ChangeFeedUri(string feedUri)
        {
            FeedUri = feedUri;
        }

        /// <summary>
        /// Plain holder for every value behind the feed's NotMapped properties, including the OIDC
        /// details used by subclasses.
        /// </summary>
        protected internal class JsonColumn : Octopus.Data.Model.Cloning.IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            /// <summary>
            /// FeedUri is nullable but initialised with null!, so a new column has no feed URI
            /// until one is set.
            /// </summary>
            public string? FeedUri { get; set; } = null!;
            public string ApiVersion { get; set; } = string.Empty;
            public string RegistryPath { get; set; } = string.Empty;
            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;
            public IOidcFeedAuthenticationDetails? OidcAuthentication { get; set; }

            /// <summary>
            /// Copies each setting into a new column. The password is rebuilt from its underlying
            /// value through ToSensitiveString, while the OIDC details are assigned as the same
            /// reference.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    Username = Username,
                    Password = Password?.Value.ToSensitiveString(),
                    FeedUri = FeedUri,
                    ApiVersion = ApiVersion,
                    RegistryPath = RegistryPath,
                    DownloadAttempts = DownloadAttempts,
                    DownloadRetryBackoffSeconds = DownloadRetryBackoffSeconds,
                    OidcAuthentication = OidcAuthentication
                };
            }
        }
    }

    /// <summary>
    /// A feed that serves container images from a registry at <see cref="FeedUri"/>.
    /// </summary>
    public interface IContainerRegistryFeed : IFeed
    {
        string? FeedUri { get; }
    }
}
