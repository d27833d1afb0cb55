/*
 * The base feed record holds a name, space, type and credentials. Subclasses set their own
 * FeedType in their constructors and may override where packages can be acquired. Credentials come
 * from the stored username and encrypted password, or fall back to the process's default network
 * credentials.
 */
using System.Net;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Model;

namespace Octopus.Core.Model.Feed
{
    public class Feed : IFeed, ICanBeFullTableCached, IHaveDataVersion, IHaveSpace
    {
        public static readonly string BuiltIn = "feeds-builtin";
        public static readonly string BuiltInReleases = "feeds-builtin-releases";

        // Used for serialization
        [MappingConstructor]
        protected Feed()
        {
        }

        [JsonConstructor]
        protected Feed(string spaceId) : this()
        {
            SpaceId = spaceId;
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string SpaceId { get; set; }

        [Encrypted]
        public string Password { get; set; }

        /// <summary>
        /// A new array is built on each read; the base offers both server and execution-target
        /// acquisition, and subclasses may narrow this.
        /// </summary>
        [JsonIgnore]
        public virtual PackageAcquisitionLocation[] PackageAcquisitionLocationOptions =>
            new[] { PackageAcquisitionLocation.Server, PackageAcquisitionLocation.ExecutionTarget };

        public FeedType FeedType { get; set; } = FeedType.NuGet;

        public virtual string GetDescription()
        {
            return $"{FeedType} feed '{Name}'";
        }

        /// <summary>
        /// A null, empty or whitespace-only Username selects the default credentials of the current
        /// security context; otherwise Password is paired with it, even if Password is null.
        /// </summary>
        public virtual ICredentials GetCredentials()
        {
            if (!string.IsNullOrWhiteSpace(Username))
                return new NetworkCredential(Username, Password);

            return CredentialCache.DefaultNetworkCredentials;
        }

        [JsonIgnore]
        public byte[] DataVersion { get; }
    }
}
