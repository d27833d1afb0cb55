using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ProcessTemplates;

/// <summary>
/// Keeps processes built from process templates in line with the latest template versions.
/// </summary>
public interface IProcessTemplateStepExpander
{
    /// <summary>Fetches the latest version of each loaded process template and updates the properties and actions on each step so that any changes to the properties or steps are reflected in the expanded deployment process.</summary>
    Task<DeploymentProcess> Expand(DeploymentProcess deploymentProcess, CancellationToken cancellationToken);
    /// <summary>Fetches the latest version of each loaded process template and updates the properties and actions on each step so that any changes to the properties or steps are reflected in the expanded deployment process.</summary>
    Task<RunbookProcess> Expand(RunbookProcess runbookProcess, CancellationToken cancellationToken);

    /// <summary>
    /// Fetches the latest version of each loaded process template and updates the properties and actions on each step so that any changes to the properties or steps are reflected in the expanded deployment process.
    /// <para/>
    /// If a step template if missing or not shared the original <paramref name="deploymentProcess"/> is returned.
    /// Callers of this method are recommended to use the <see cref="IProcessTemplateVersionLoader.TryLoadProcessTemplateStepReferences"/> method first to check if step templates are available.
    /// </summary>
    Task<DeploymentProcess> TryExpand(DeploymentProcess deploymentProcess, CancellationToken cancellationToken);
}
