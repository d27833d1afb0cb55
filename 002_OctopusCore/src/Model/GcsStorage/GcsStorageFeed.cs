/*
 * Models a package feed backed by Google Cloud Storage. Every setting is kept in a nested
 * JsonColumn object, and the [NotMapped] properties only read and write through it. Callers change
 * state through the Change* methods, which check credentials and retry limits before assigning.
 * Username and Password are computed rather than stored, so code that asks a feed for basic
 * credentials gets the fixed "_json_key" user and the service account JSON key as the password.
 * The public constructor sets retry defaults of 5 attempts and 10 seconds, and the JSON
 * constructor gets the same values from JsonColumn's initializers.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.GcsStorage
{
    public class GcsOidcFeedAuthentication : IOidcFeedAuthenticationDetails
    {
        public string? Audience { get; set; }
        /// <summary>
        /// SubjectKeys starts as an empty list, so a freshly built instance can be enumerated
        /// without a null check.
        /// </summary>
        public IEnumerable<string> SubjectKeys { get; set; } = new List<string>();
    }

    public class GcsStorageFeed : Feed, IOidcFeedAuthentication, IFeedWithDownloadRetries
    {
        public const int DefaultDownloadAttempts = 5;
        public const int DefaultDownloadRetryBackoffSeconds = 10;

        /// <summary>
        /// All the [NotMapped] properties below delegate to this object, so assigning a new
        /// JsonColumn replaces every feed setting at once; both constructors assign one.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();

        [JsonConstructor]
        protected GcsStorageFeed() : base(FeedType.GcsStorage)
        {
            // JsonColumn's own initializers supply the retry defaults here, so a feed built for
            // JSON reading starts with the same 5 attempts and 10 seconds as the public
            // constructor.
            Json = new JsonColumn();
        }

        public GcsStorageFeed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.GcsStorage, spaceId, id, name, slug)
        {
            Json = new JsonColumn
            {
                DownloadAttempts = DefaultDownloadAttempts,
                DownloadRetryBackoffSeconds = DefaultDownloadRetryBackoffSeconds,
            };
        }

        [NotMapped]
        public bool UseServiceAccountKey
        {
            get => Json.UseServiceAccountKey;
            private set => Json.UseServiceAccountKey = value;
        }

        [NotMapped]
        public SensitiveString? ServiceAccountJsonKey
        {
            get => Json.ServiceAccountJsonKey;
            private set => Json.ServiceAccountJsonKey = value;
        }

        [NotMapped]
        public string Project
        {
            // The null-forgiving operator hides that Project is null until ChangeProject sets it;
            // GetDescription tests for null or empty before using it.
            get => Json.Project!;
            private set => Json.Project = value;
        }

        [NotMapped]
        public GcsOidcFeedAuthentication? OidcDetails
        {
            get => Json.OidcAuthentication;
            private set => Json.OidcAuthentication = value;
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

        [JsonIgnore]
        IOidcFeedAuthenticationDetails? IOidcFeedAuthentication.OidcDetails => OidcDetails;

        [JsonIgnore]
        public bool IsUsingOidcAuthentication => OidcDetails != null;

        [JsonIgnore]
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => new[]
        {
            PackageAcquisitionLocation.Server,
            PackageAcquisitionLocation.ExecutionTarget
        };

        [JsonIgnore]
        public override string? Username
        {
            // This fixed username pairs with Password below, which returns the service account
            // JSON key; the empty setters discard any value assigned by base-class code.
            get => "_json_key";
            protected set
            {
            }
        }

        [JsonIgnore]
        public override SensitiveString? Password
        {
            get => ServiceAccountJsonKey;
            protected set
            {
            }
        }

        public override string GetDescription()
        {
            // For Project "demo" the result is "Google Cloud Storage Feed in project 'demo'"; for
            // a null or empty project it is just "Google Cloud Storage Feed".
            return $"Google Cloud Storage Feed{(!string.IsNullOrEmpty(Project) ? $" in project '{Project}'" : string.Empty)}";
        }

        public void ChangeCredentials(bool useServiceAccountKey, SensitiveString? serviceAccountJsonKey)
        {
            // A non-empty key is required only when key authentication is chosen; when it is
            // false, the given key, even null, still replaces the stored one.
            if (useServiceAccountKey)
            {
                if (string.IsNullOrEmpty(serviceAccountJsonKey?.Value))
                    throw new DomainException($"{nameof(ServiceAccountJsonKey)} is required when using service account key authentication");
            }

            UseServiceAccountKey = useServiceAccountKey;
            ServiceAccountJsonKey = serviceAccountJsonKey;
        }
        
        public void ChangeProject(string? project) => Project = project!;

        public void ChangeOidcDetails(GcsOidcFeedAuthentication oidcDetails) => OidcDetails = oidcDetails;

        public void ChangeDownloadAttempts(int downloadAttempts)
        {
            // 1 is the smallest accepted value; 0 and negatives throw and leave the stored value
            // unchanged.
            if (downloadAttempts < 1)
                throw new DomainException("Download attempts must be at least 1");

            DownloadAttempts = downloadAttempts;
        }

        public void ChangeDownloadRetryBackoff(int downloadRetryBackoffSeconds)
        {
            // Zero is accepted; only negative values throw.
            if (downloadRetryBackoffSeconds < 0)
                throw new DomainException("Download retry backoff seconds must be at least 0");
            
            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public bool UseServiceAccountKey { get; set; }
            public SensitiveString? ServiceAccountJsonKey { get; set; }
            public string? Project { get; set; }
            public GcsOidcFeedAuthentication? OidcAuthentication { get; set; }
            public int DownloadAttempts { get; set; } = DefaultDownloadAttempts;
            public int DownloadRetryBackoffSeconds { get; set; } = DefaultDownloadRetryBackoffSeconds;

            /// <summary>
            /// The key is rebuilt as a new SensitiveString from its value, while the remaining
            /// members are assigned directly from this instance.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    UseServiceAccountKey = UseServiceAccountKey,
                    ServiceAccountJsonKey = ServiceAccountJsonKey?.Value.ToSensitiveString(),
                    Project = Project,
                    OidcAuthentication = OidcAuthentication,
                    DownloadAttempts = DownloadAttempts,
                    DownloadRetryBackoffSeconds = DownloadRetryBackoffSeconds
                };
            }
        }
    }
}
