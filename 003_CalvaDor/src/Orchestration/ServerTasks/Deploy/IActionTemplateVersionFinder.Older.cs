/*
 * Finds an action template by optional id and version, or returns null.
 */
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IActionTemplateVersionFinder
{
    IActionTemplate? Find(string? id, int? version);
}
