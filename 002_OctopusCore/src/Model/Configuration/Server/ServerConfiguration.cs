/*
 * Singleton server configuration document whose main value is the server URI, kept in a nested
 * JsonData object and changed only through ChangeServerUri.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.Model.Configuration.Server;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

public partial class ServerConfiguration : ConfigurationDocument, INamed
{
    /// <summary>
    /// Passes an empty string, which ChangeServerUri stores as an empty URI without validating it.
    /// </summary>
    public ServerConfiguration() : this(string.Empty) { }

    JsonData Json { get; } = new();

    public ServerConfiguration(string serverUri) : base(SingletonId)
    {
        ChangeServerUri(serverUri);
    }

    public string Name => Json.Name;

    [NotMapped]
    public string ServerUri
    {
        get => Json.ServerUri;
        private set => Json.ServerUri = value;
    }

    public void ChangeServerUri(string serverUri)
    {
        if (string.IsNullOrWhiteSpace(serverUri))
        {
            ServerUri = string.Empty;
            return;
        }

        if (!Uri.TryCreate(serverUri, UriKind.Absolute, out _)) throw new DomainException("ServerUri must be a valid Uri.");
        ServerUri = serverUri.Trim().TrimEnd('/');
    }

    public static string SingletonId = "serverconfig";

    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public sealed partial class JsonData
    {
        public string Name => "Server Configuration";

        public string ServerUri { get; set; } = "";
    }
}
