/*
 * Singleton configuration document holding optional Git persistence settings for the platform hub
 * connection, kept in a nested JsonData object that the public property reads and writes through.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Configuration.PlatformHubConnection;

public partial class PlatformHubConnectionConfiguration : ConfigurationDocument
{
    public PlatformHubConnectionConfiguration() : base(SingletonId) { }

    /// <summary>
    /// The store's Id override returns this same value, which ties the store to this document.
    /// </summary>
    public const string SingletonId = "platformhubconnection";

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData
    {
        public GitPersistenceSettings? PersistenceSettings { get; set; }
    }

    JsonData Json { get; } = new();

    [NotMapped]
    public GitPersistenceSettings? PersistenceSettings { get => Json.PersistenceSettings; set => Json.PersistenceSettings = value; }
}
