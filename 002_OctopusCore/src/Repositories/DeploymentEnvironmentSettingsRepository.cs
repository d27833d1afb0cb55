/*
 * Reads one extension's settings for a deployment environment. It opens a read-committed
 * transaction, loads the environment, takes the first settings entry whose extension id matches,
 * and deserializes that entry's stored values from JSON into the requested type.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Model.Environments;

namespace Octopus.Core.Repositories;

public class DeploymentEnvironmentSettingsRepository : IProvideDeploymentEnvironmentSettingsValues
{
    readonly IRawRelationalStore store;

    public DeploymentEnvironmentSettingsRepository(IRawRelationalStore store)
    {
        this.store = store;
    }

    public T? GetSettings<T>(string extensionId, string deploymentEnvironmentId)
    {
        using var tx = store.BeginTransaction(nameof(DeploymentEnvironmentSettingsRepository) + ".GetSettings", IsolationLevel.ReadCommitted);
        var deploymentEnvironment = tx.Load<Model.Environments.DeploymentEnvironmentBase>(deploymentEnvironmentId);
        // An unknown environment id is treated as a caller error and raises ArgumentException,
        // while a missing settings entry returns default.
        if (deploymentEnvironment is null)
        {
            throw new ArgumentException($"Invalid deployment environment id: {deploymentEnvironmentId}", nameof(deploymentEnvironmentId));
        }

        // If an extension has more than one entry, only the first match is used.
        var settings = deploymentEnvironment.ExtensionSettings.FirstOrDefault(e => e.ExtensionId == extensionId);
        if (settings?.Values != null)
        {
            return JsonConvert.DeserializeObject<T>(settings.Values.ToString());
        }

        return default;
    }
}
