/*
 * Represents an Artifactory generic repository feed. The feed-specific settings and the
 * credentials live in a nested JsonColumn object rather than in mapped columns, and each property
 * reads from or writes to that object. Both constructors create a fresh JsonColumn, so the
 * property accessors never see a null object. The Change methods are the public way to set the
 * URI, repository and layout regex, and GetCredentials builds network credentials from the stored
 * username and password.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using Newtonsoft.Json;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Storage.User;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Artifactory;

public class ArtifactoryGenericFeed : Model.Feeds.Feed, IFeedWithUri
{
    /// <summary>
    /// NotMapped keeps the ORM from treating these pass-through properties as columns; their values
    /// are persisted only through Json.
    /// </summary>
    [NotMapped]
    public string FeedUri
    {
        get => Json.FeedUri;
        private set => Json.FeedUri = value;
    }

    [NotMapped]
    public string Repository
    {
        get => Json.Repository;
        private set => Json.Repository = value;
    }

    [NotMapped]
    public string LayoutRegex
    {
        get => Json.LayoutRegex;
        private set => Json.LayoutRegex = value;
    }

    [NotMapped]
    public override string Username
    {
        get => Json.Username;
        protected set => Json.Username = value;
    }

    [NotMapped]
    public override SensitiveString Password
    {
        get => Json.Password;
        protected set => Json.Password = value;
    }

    protected JsonColumn Json { get; set; }

    /// <summary>
    /// JsonConstructor makes Newtonsoft.Json use this constructor when it deserializes the feed.
    /// </summary>
    [JsonConstructor]
    protected ArtifactoryGenericFeed() : base(FeedType.ArtifactoryGeneric)
    {
        Json = new JsonColumn();
    }

    public ArtifactoryGenericFeed(
        SpaceId spaceId,
        FeedId id,
        string name,
        string slug)
        : base(FeedType.ArtifactoryGeneric, spaceId, id, name, slug)
    {
        Json = new JsonColumn();
    }

    public void ChangeFeedUri(string feedUri)
    {
        // Whitespace is trimmed first so that trailing slashes end up at the end and can be
        // removed. For example, "  host/path// " becomes "host/path", and every trailing slash is
        // stripped, not just one.
        FeedUri = feedUri.Trim().TrimEnd('/');
    }

    public void ChangeRepository(string repository)
    {
        Repository = repository;
    }

    public void ChangeLayoutRegex(string updatedLayoutRegex)
    {
        LayoutRegex = updatedLayoutRegex;
    }

    public override string GetDescription()
    {
        return "Artifactory Generic Repository at " + FeedUri;
    }

    public override ICredentials GetCredentials()
    {
        // With no password set, null is passed as the credential password.
        return new NetworkCredential(Username, Password?.Value);
    }

    /// <summary>
    /// Holds the feed settings that are stored together as one JSON value.
    /// </summary>
    protected internal class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public string Username { get; set; } = string.Empty;
        public SensitiveString? Password { get; set; }
        public string? FeedUri { get; set; }
        public string? Repository { get; set; }
        public string? LayoutRegex { get; set; }

        public JsonColumn DeepClone()
        {
            return new JsonColumn
            {
                Username = Username,
                Password = Password?.Value.ToSensitiveString(),
                FeedUri = FeedUri,
                Repository = Repository,
                LayoutRegex = LayoutRegex
            };
        }
    }
}
