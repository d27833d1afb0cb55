/*
 * Immutable holder that pairs a project's id and name with its template parameters, all set once
 * through the constructor.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Tenants;

public class ProjectTemplates(string id, string name, IReadOnlyList<ActionTemplateParameter> templates)
{
    public string Id { get; } = id;

    public string Name { get; } = name;
    public IReadOnlyList<ActionTemplateParameter> Templates { get; } = templates;
}
