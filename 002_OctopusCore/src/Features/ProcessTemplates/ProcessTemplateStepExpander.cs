/*
 * Expands the process template steps of a deployment or runbook process. Each method loads the
 * template step references for the process's space, passes them to ExpandProcessTemplateSteps, and
 * then hydrates package data on the process that call returned. The order matters: hydration gets
 * the expanded result, not the input, so it sees the steps the templates brought in.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.PlatformHub;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ProcessTemplateStepExpander : IProcessTemplateStepExpander
    {
        readonly IProcessTemplateVersionLoader processTemplateVersionLoader;
        readonly IDeployReleaseActionPackageHydrator deployReleaseActionPackageHydrator;

        public ProcessTemplateStepExpander(IProcessTemplateVersionLoader processTemplateVersionLoader, IDeployReleaseActionPackageHydrator deployReleaseActionPackageHydrator)
        {
            this.processTemplateVersionLoader = processTemplateVersionLoader;
            this.deployReleaseActionPackageHydrator = deployReleaseActionPackageHydrator;
        }

        /// <summary>
        /// Uses the strict loader, which throws ProcessTemplateUnsharedException or
        /// ProcessTemplateNotFoundException for the first step whose template is unshared or
        /// missing, so no expansion or hydration happens in that case.
        /// </summary>
        public async Task<DeploymentProcess> Expand(DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            var processTemplateStepReferences = await processTemplateVersionLoader.LoadProcessTemplateStepReferences(deploymentProcess, deploymentProcess.SpaceId, cancellationToken);
            var expandedProcess = deploymentProcess.ExpandProcessTemplateSteps(processTemplateStepReferences);
            // The original process's SpaceId is passed because the expanded result is hydrated
            // within the same space.
            await deployReleaseActionPackageHydrator.Hydrate(expandedProcess, deploymentProcess.SpaceId, cancellationToken);

            return expandedProcess;
        }

        /// <summary>
        /// Uses the non-throwing loader and keeps only the references that loaded. The result's
        /// MissingProcessTemplateVersions list is not read here, so unshared or missing templates
        /// do not stop expansion.
        /// </summary>
        public async Task<DeploymentProcess> TryExpand(DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            var loadResult = await processTemplateVersionLoader.TryLoadProcessTemplateStepReferences(deploymentProcess, deploymentProcess.SpaceId, cancellationToken);
            var expandedProcess = deploymentProcess.ExpandProcessTemplateSteps(loadResult.ProcessTemplateStepReferences);
            await deployReleaseActionPackageHydrator.Hydrate(expandedProcess, deploymentProcess.SpaceId, cancellationToken);

            return expandedProcess;
        }

        /// <summary>
        /// Does the same strict load, expand and hydrate as the deployment overload, but for a
        /// runbook process.
        /// </summary>
        public async Task<RunbookProcess> Expand(RunbookProcess runbookProcess, CancellationToken cancellationToken)
        {
            var processTemplateStepReferences = await processTemplateVersionLoader.LoadProcessTemplateStepReferences(runbookProcess, runbookProcess.SpaceId, cancellationToken);
            var expandedProcess = runbookProcess.ExpandProcessTemplateSteps(processTemplateStepReferences);
            await deployReleaseActionPackageHydrator.Hydrate(expandedProcess, runbookProcess.SpaceId, cancellationToken);

            return expandedProcess;
        }
    }
}
