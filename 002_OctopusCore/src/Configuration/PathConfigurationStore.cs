/*
 * Loads and saves the single path configuration document, which holds the server's directory
 * locations. Loading reads the row directly in its own transaction, and saving copies each path
 * field onto the stored document through the base store.
 */
using System.Data;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration;

public class PathConfigurationStore : ConfigurationDocumentStore<PathConfiguration>, IPathConfigurationStore
{
    private readonly IRawRelationalStore store;
    public static string SingletonId = "pathconfiguration-single";

    public PathConfigurationStore(IConfigurationStore configurationStore, IRawRelationalStore store)
        : base(configurationStore)
    {
        // The raw relational store is used only by LoadPathConfiguration, and saving goes through
        // the base document store.
        this.store = store;
    }

    public override string Id => SingletonId;

    public PathConfiguration LoadPathConfiguration()
    {
        // A short ReadCommitted transaction named after this store is disposed as soon as the
        // method returns.
        using var tx = store.BeginTransaction(nameof(PathConfigurationStore), IsolationLevel.ReadCommitted);
        // Loaded by the fixed singleton id, the same id that Id reports.
        return tx.LoadRequired<PathConfiguration, string>(SingletonId);
    }

    /// <summary>
    /// Every path field is copied as given, so a null in newPathConfiguration clears the stored
    /// value, including the shared directories that OctopusPaths uses as base directories.
    /// </summary>
    public void Save(PathConfiguration newPathConfiguration)
    {
        SetProperty(c =>
            {
                c.ArtifactsDirectory = newPathConfiguration.ArtifactsDirectory;
                c.ArtifactsDirectory = newPathConfiguration.ArtifactsDirectory;
                c.ImportsDirectory = newPathConfiguration.ImportsDirectory;
                c.PackagesDirectory = newPathConfiguration.PackagesDirectory;
                c.TelemetryDirectory = newPathConfiguration.TelemetryDirectory;
                c.TaskLogDirectory = newPathConfiguration.TaskLogDirectory;
                c.EventExportsDirectory = newPathConfiguration.EventExportsDirectory;
                c.ClusterSharedDirectory = newPathConfiguration.ClusterSharedDirectory;
                c.ExecutionsClusterSharedDirectory = newPathConfiguration.ExecutionsClusterSharedDirectory;
            }
        );
    }
}
