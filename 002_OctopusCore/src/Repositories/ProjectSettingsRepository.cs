/*
 * Reads one extension's settings for a project. It loads the project inside a read-committed
 * transaction, takes the first settings entry for the extension id, and deserializes its values
 * from JSON into the requested type. It returns default when there is no such entry or the entry
 * has no values.
 */
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using CalvaDor.Extensibility.HostServices.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Repositories;

public class ProjectSettingsRepository : IProvideProjectSettingsValues
{
    readonly IRawRelationalStore store;

    public ProjectSettingsRepository(IRawRelationalStore store)
    {
        this.store = store;
    }

    public T? GetSettings<T>(string extensionId, ProjectId projectId)
    {
        using var tx = store.BeginTransaction(nameof(ProjectSettingsRepository) + ".GetSettings", IsolationLevel.ReadCommitted);

        var settings = tx.LoadRequired<Model.Projects.Project>(projectId.Value)
            .ExtensionSettings
            .FirstOrDefault(e => e.ExtensionId == extensionId);
        if (settings?.Values != null)
        {
            return JsonConvert.DeserializeObject<T>(settings.Values.ToString());
        }

        return default;
    }
}
