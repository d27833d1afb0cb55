/*
 * Loads process template data within a space: the template step references for a whole process,
 * and the full template behind a single deployment step.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates;

public interface IProcessTemplateLoader
{
    Task<List<ProcessTemplateStepReference>> LoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken);
    /// <summary>
    /// isRunbook tells the loader whether the step comes from a runbook process rather than a
    /// deployment process.
    /// </summary>
    Task<ProcessTemplate> LoadProcessTemplate(DeploymentStep step, SpaceId spaceId, bool isRunbook, CancellationToken cancellationToken);
}
