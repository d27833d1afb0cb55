/*
 * Stores an OCI registry feed: username, password and URI all live in the nested JsonColumn
 * object, and the public properties only read and write through it. The URI is trimmed whenever it
 * is set and reads as an empty string when absent. DeepClone gives a copy of the column with the
 * password rebuilt.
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

namespace Octopus.Core.Model.Oci
{
    /// <summary>
    /// An OCI registry feed. Its URI may start with the oci scheme, which the package feed swaps
    /// for http or https; credentials and URI live in the JSON column.
    /// </summary>
    public class OciRegistryFeed : Feed, IFeedWithUri
    {
        public const string OciScheme = "oci://";

        /// <summary>
        /// Used when deserializing; it sets only the feed type and leaves the Json column at its
        /// fresh default.
        /// </summary>
        [JsonConstructor]
        protected OciRegistryFeed() : base(FeedType.OciRegistry)
        {
        }

        public OciRegistryFeed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.OciRegistry, spaceId, id, name, slug)
        {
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
            // An unset URI reads as an empty string, so GetDescription never shows a null.
            get => Json.FeedUri ?? string.Empty;
            protected set => Json.FeedUri = value?.Trim();
        }

        public override string GetDescription()
        {
            return $"OCI registry at {FeedUri}";
        }

        public void ChangeFeedUri(string feedUri)
        {
            FeedUri = feedUri;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }

            /// <summary>
            /// The password is rebuilt from its Value rather than assigned.
            /// </summary>
            public JsonColumn DeepClone() => new()
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                FeedUri = FeedUri
            };
        }
    }
}
