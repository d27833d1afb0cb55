/*
 * Loads an action template by id and, when a version number is given, returns that version: the
 * current template if its version matches, otherwise a stored historical version record.
 * FindWithAllPermissions follows the same steps, but runs each query as a user with all
 * permissions.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Projects;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IActionTemplateVersionFinder
{
    IActionTemplate? Find(
        string id,
        int? version);

    IActionTemplate? FindWithAllPermissions(
        string id,
        int? version);
}

public class ActionTemplateVersionFinder(IOctopusQueryExecutor queryExecutor) : IActionTemplateVersionFinder
{
    public IActionTemplate? Find(string id, int? version)
    {
        var current = queryExecutor.Load<ActionTemplate>(id);

        // A null version means the current template, which is itself null when no template with
        // this id loads.
        if (!version.HasValue)
        {
            return current;
        }

        // A match returns the current template without querying version records; a missing
        // template still falls through to that query.
        if (current is not null && version.Value == current.Version)
        {
            return current;
        }

        // Historical versions are keyed by the latest template's id. SingleOrDefault returns null
        // when none matches and throws if several records share this id and version.
        return queryExecutor.Query<ActionTemplateVersion>().Where(x => x.LatestActionTemplateId == id).Where(x => x.Version == version.Value).SingleOrDefault();
    }

    public IActionTemplate? FindWithAllPermissions(string id, int? version)
    {
        var current = queryExecutor.AsUserWithAllPermissions().Load<ActionTemplate>(id);

        if (!version.HasValue)
        {
            return current;
        }

        if (current is not null && version.Value == current.Version)
        {
            return current;
        }

        return queryExecutor.AsUserWithAllPermissions().Query<ActionTemplateVersion>().Where(x => x.LatestActionTemplateId == id).Where(x => x.Version == version.Value).SingleOrDefault();
    }
}
