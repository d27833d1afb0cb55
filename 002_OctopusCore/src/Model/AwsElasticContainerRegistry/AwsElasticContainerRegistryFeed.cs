/*
 * Models a package feed backed by AWS Elastic Container Registry. Its region, access key, secret
 * key, optional OIDC details and machine-credential flag all live in one JsonColumn object rather
 * than in separate mapped columns. Every public setting property reads and writes through that
 * column, and because the setters are protected, the Change methods are the only public way to
 * alter them. The base feed's Username and Password are derived from the access key and secret
 * key. Access-key authentication is on exactly when no OIDC details are present.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.AwsElasticContainerRegistry
{
    public class AwsElasticContainerRegistryFeed : Feed, Core.Packages.IFeedWithRegion, IOidcFeedAuthentication
    {
        /// <summary>
        /// Created at construction, so the forwarding properties below can read and write it before
        /// anything else assigns it.
        /// </summary>
        protected JsonColumn Json { get; set; } = new JsonColumn();

        [JsonConstructor]
        protected AwsElasticContainerRegistryFeed()
            : base(FeedType.AwsElasticContainerRegistry)
        {
        }

        public AwsElasticContainerRegistryFeed(SpaceId spaceId, FeedId id, string name, string slug)
            : base(FeedType.AwsElasticContainerRegistry, spaceId, id, name, slug)
        {
        }

        [NotMapped]
        public string Region
        {
            get => Json.Region;
            protected set => Json.Region = value;
        }

        [NotMapped]
        public string AccessKey
        {
            get => Json.AccessKey;
            protected set => Json.AccessKey = value;
        }

        [NotMapped]
        public SensitiveString SecretKey
        {
            get => Json.SecretKey;
            protected set => Json.SecretKey = value;
        }

        /// <summary>
        /// Derived from AccessKey and gives an empty string instead of null when no key is set. The
        /// empty setter drops any value that the base class or a serializer tries to assign.
        /// </summary>
        [JsonIgnore]
        public override string Username
        {
            get => AccessKey ?? string.Empty;
            protected set { }
        }

        /// <summary>
        /// Exposes SecretKey as the base password. Writes here are ignored, so change the secret
        /// through ChangeSecretKey.
        /// </summary>
        [JsonIgnore]
        public override SensitiveString Password
        {
            get => SecretKey;
            protected set { }
        }

        [NotMapped]
        public EcrOidcFeedAuthentication? OidcDetails
        {
            // The column stores the details as the interface type, so this cast expects any stored
            // details to be the ECR type. A null value passes through as null.
            get => (EcrOidcFeedAuthentication?)Json.OidcAuthentication;
            protected set => Json.OidcAuthentication = value;
        }

        [NotMapped]
        public bool UseMachineCredentials
        {
            get => Json.UseMachineCredentials;
            protected set => Json.UseMachineCredentials = value;
        }

        [JsonIgnore]
        IOidcFeedAuthenticationDetails? IOidcFeedAuthentication.OidcDetails => Json.OidcAuthentication;

        /// <summary>
        /// OIDC counts as in use whenever details are present, whatever the key fields hold.
        /// Access-key authentication is just the negation, so passing null to ChangeOidcDetails
        /// switches the feed back to key-based authentication.
        /// </summary>
        [NotMapped]
        public bool IsUsingOidcAuthentication => OidcDetails is not null;

        [NotMapped]
        public bool IsAccessKeyAuthenticationEnabled => !IsUsingOidcAuthentication;

        [JsonIgnore]
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions
            => new[] { PackageAcquisitionLocation.ExecutionTarget, PackageAcquisitionLocation.NotAcquired };

        public override string GetDescription()
        {
            return $"AWS Elastic Container Registry at region {Region}";
        }

        public void ChangeRegion(string region)
        {
            Region = region;
        }

        public void ChangeAccessKey(string accessKey)
        {
            AccessKey = accessKey;
        }

        public void ChangeSecretKey(SensitiveString secretKey)
        {
            SecretKey = secretKey;
        }

        public void ChangeOidcDetails(EcrOidcFeedAuthentication? oidcDetails)
        {
            OidcDetails = oidcDetails;
        }

        public void ChangeUseMachineCredentials(bool useMachineCredentials)
        {
            UseMachineCredentials = useMachineCredentials;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Region { get; set; }
            public string AccessKey { get; set; }
            public SensitiveString SecretKey { get; set; }
            public IOidcFeedAuthenticationDetails? OidcAuthentication { get; set; }
            public bool UseMachineCredentials { get; set; }

            /// <summary>
            /// SecretKey is rebuilt from its plain value into a new SensitiveString, and the ?.
            /// operator keeps a null secret null. The OIDC details object is assigned by reference.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    Region = Region,
                    AccessKey = AccessKey,
                    SecretKey = SecretKey?.Value.ToSensitiveString(),
                    OidcAuthentication = OidcAuthentication,
                    UseMachineCredentials = UseMachineCredentials
                };
            }
        }
    }

    /// <summary>
    /// OIDC settings for ECR. SessionDuration is held as a string with a default value, and
    /// SubjectKeys starts as an empty list rather than null.
    /// </summary>
    public class EcrOidcFeedAuthentication : IOidcFeedAuthenticationDetails
    {
        public string? Audience { get; set; }
        public string RoleArn { get; set; }
        public string SessionDuration { get; set; } = "3600";
        public IEnumerable<string> SubjectKeys { get; set; } = new List<string>();
    }
}
