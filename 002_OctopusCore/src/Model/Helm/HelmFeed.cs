/*
 * Models a Helm repository feed whose username, password and URI live together in a nested JSON
 * column object rather than in separate properties. The overridden credential properties and
 * FeedUri all read and write that object, so cloning or persisting Json carries them as one unit.
 * Within this class, ChangeFeedUri is the one method that sets the URI, and it trims and validates
 * the value first. GetCredentials then builds a NetworkCredential from the stored username and
 * password.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;

namespace Octopus.Core.Model.Helm
{
    public class HelmFeed : Feed, IFeedWithUri
    {
        /// <summary>
        /// Backing store for the credential and URI properties. It is initialised so the getters
        /// never dereference null.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();

        [JsonConstructor]
        protected HelmFeed() : base(FeedType.Helm)
        {
        }

        public HelmFeed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.Helm, spaceId, id, name, slug)
        {
        }

        [JsonIgnore]
        public override PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => new[]
        {
            PackageAcquisitionLocation.ExecutionTarget,
            PackageAcquisitionLocation.Server,
            PackageAcquisitionLocation.NotAcquired
        };

        public override string? Username
        {
            get => Json.Username;
            protected set => Json.Username = value;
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
            private set => Json.FeedUri = value;    
        }

        public override string GetDescription()
        {
            return $"Helm repository at {FeedUri}";
        }

        public override ICredentials GetCredentials()
        {
            // A null Password gives a credential with a null password rather than throwing.
            return new NetworkCredential(Username, Password?.Value);
        }

        public void ChangeFeedUri(string feedUri)
        {
            // Strip any leading or trailing whitespace from the URI
            feedUri = feedUri.Trim();

            Ensure.UriIsValid(feedUri, "FeedUri");
            // Rejects a URI that ends in .yaml, for example one ending in /index.yaml, because the
            // feed expects the repository root. The check is case-sensitive, so .YAML passes.
            if (feedUri.EndsWith(".yaml"))
                throw new DomainException($"The Helm URL provided should be the repository root and not the YAML index file. Please remove the file segment from the URL and try again.");
            FeedUri = feedUri;
        }

        protected internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Username { get; set; } = string.Empty;
            public SensitiveString? Password { get; set; }
            public string? FeedUri { get; set; }

            public JsonColumn DeepClone()
            {
                // The clone's password is rebuilt from the source's Value through
                // ToSensitiveString, and a null password stays null.
                return new JsonColumn
                {
                    Username = Username, Password = Password?.Value.ToSensitiveString(), FeedUri = FeedUri
                };
            }
        }
    }
}
