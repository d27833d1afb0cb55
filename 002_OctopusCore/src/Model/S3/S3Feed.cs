/*
 * Models an AWS S3 package feed whose credential and region settings live in a nested JsonColumn
 * object. NotMapped properties with private setters reach that object, so callers change the
 * settings only through ChangeCredentials and ChangeRegion. The base feed's Username and Password
 * are derived from the stored keys through AwsCredentials, and their setters discard writes. When
 * UseMachineCredentials is set, AwsCredentials is null, so Username and Password are null too.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Amazon.Runtime;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.S3
{
    public class S3Feed : Feed, IFeedWithRegion
    {
        protected JsonColumn Json { get; set; } = new JsonColumn();

        /// <summary>
        /// Parameterless constructor for JSON deserialization; the settings start as an empty
        /// JsonColumn until they are populated.
        /// </summary>
        [JsonConstructor]
        protected S3Feed() : base(FeedType.S3)
        {
        }

        public S3Feed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.S3, spaceId, id, name, slug)
        {
        }

        [NotMapped]
        public bool UseMachineCredentials
        {
            get => Json.UseMachineCredentials;
            private set => Json.UseMachineCredentials = value;
        }

        [NotMapped]
        public string? AccessKey
        {
            get => Json.AccessKey;
            private set => Json.AccessKey = value;
        }

        [NotMapped]
        [CanBeNull]
        public SensitiveString SecretKey
        {
            get => Json.SecretKey;
            private set => Json.SecretKey = value;
        }

        [NotMapped]
        public string? Region
        {
            get => Json.Region;
            private set => Json.Region = value;
        }

        /// <summary>
        /// A fresh array is built on each read, offering server-side and execution-target
        /// acquisition.
        /// </summary>
        [JsonIgnore]
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions =>
            new[]
            {
                PackageAcquisitionLocation.Server,
                PackageAcquisitionLocation.ExecutionTarget
            };

        /// <summary>
        /// Null when no access key is stored or when machine credentials are in use; otherwise it
        /// is read back from the AWS credentials object.
        /// </summary>
        [JsonIgnore]
        public override string? Username
        {
            get => AccessKey != null ? AwsCredentials?.GetCredentials().AccessKey : null;
            protected set { }
        }

        [JsonIgnore]
        public override SensitiveString? Password
        {
            get => SecretKey != null ? AwsCredentials?.GetCredentials().SecretKey.ToSensitiveString() : null;
            protected set { }
        }

        public BasicAWSCredentials? AwsCredentials
        {
            get
            {
                // With machine credentials, no explicit key pair is built.
                if (UseMachineCredentials) return null;
                return new BasicAWSCredentials(AccessKey, SecretKey!.Value);
            }
        }

        public override string GetDescription()
        {
            // Region "eu-west-2" gives "AWS S3 Feed in region 'eu-west-2'"; a null or empty region
            // gives just "AWS S3 Feed".
            return "AWS S3 Feed" + (!string.IsNullOrEmpty(Region) ? $" in region '{Region}'" : string.Empty);
        }

        public void ChangeCredentials(bool useMachineCredentials, string? accessKey, SensitiveString? secretKey)
        {
            // Explicit credentials need both keys to be non-empty, or a DomainException is thrown
            // before any field changes. With machine credentials, the keys are stored as passed,
            // without checks.
            if (!useMachineCredentials)
            {
                if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey?.Value))
                    throw new DomainException("AccessKey and SecretKey are required");
            }

            UseMachineCredentials = useMachineCredentials;
            AccessKey = accessKey;
            SecretKey = secretKey;
        }

        public void ChangeRegion(string? region)
        {
            Region = region;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public bool UseMachineCredentials { get; set; }
            public string? AccessKey { get; set; }
            public SensitiveString? SecretKey { get; set; }
            public string? Region { get; set; }

            /// <summary>
            /// The secret is passed through ToSensitiveString from its Value, while the other
            /// members are assigned directly; a null secret stays null.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    UseMachineCredentials = UseMachineCredentials,
                    AccessKey = AccessKey,
                    SecretKey = SecretKey?.Value.ToSensitiveString(),
                    Region = Region
                };
            }
        }
    }
}
