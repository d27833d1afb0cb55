/*
 * Inserts target discovery steps, and a follow-up package acquisition step, into a deployment
 * plan. The planned steps are first split into blocks: a block starts at any step whose trigger is
 * not StepStartedSuccessfully, and the steps after it that have that trigger join it. For each
 * block, every action whose handler's target type supports discovery may yield one discovery step.
 * Kubernetes targets are included only when the feature configuration enables them. When a block
 * gains any discovery steps, those steps come first, then one Acquire Packages step, then the
 * block's own steps. Block order and step order inside each block are kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Kubernetes;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public class TargetDiscoveryStepInjector : ITargetDiscoveryStepInjector
    {
        readonly IConfigurationReadModel configurationReadModel;
        readonly IActionHandlerRegistry actionHandlerRegistry;
        readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        readonly ITargetDiscoveryStepFactory targetDiscoveryStepFactory;
        readonly IPackageAcquisitionStepFactory packageAcquisitionStepFactory;

        public TargetDiscoveryStepInjector(
            IConfigurationReadModel configurationReadModel,
            IActionHandlerRegistry actionHandlerRegistry,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ITargetDiscoveryStepFactory targetDiscoveryStepFactory,
            IPackageAcquisitionStepFactory packageAcquisitionStepFactory)
        {
            this.configurationReadModel = configurationReadModel;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.targetDiscoveryStepFactory = targetDiscoveryStepFactory;
            this.packageAcquisitionStepFactory = packageAcquisitionStepFactory;
        }

        public async Task<PlannedStep[]> InjectDiscoveryStepsIfRequired(
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IExecutionPlanDiscoveryContext planDiscoveryContext,
            IReadOnlyList<PlannedStep> steps,
            CancellationToken cancellationToken)
        {
            // An empty plan returns early; GroupStepsByParallelBlocks indexes steps[0] and would
            // throw on an empty list.
            if (!steps.Any())
                return [];

            var groupedSteps = GroupStepsByParallelBlocks(steps);

            var stepsList = new List<PlannedStep>();
            // The feature configuration is read once and shared by every step of every block.
            var featuresConfiguration = await configurationReadModel.GetFeatureConfiguration(cancellationToken);
            foreach (var parallelSteps in groupedSteps)
            {
                // Discovery steps for all steps of a block are collected before any are added, so
                // they all run ahead of that whole block.
                var discoveryStepsForParallelSteps = parallelSteps
                    .SelectMany(s => GetDiscoveryStepsForStep(taskLogFactory, taskLogStackFactory, planDiscoveryContext, featuresConfiguration, s))
                    .ToList();

                // Blocks with no discoverable actions pass through unchanged, with no extra
                // acquisition step.
                if (discoveryStepsForParallelSteps.Any())
                {
                    stepsList.AddRange(discoveryStepsForParallelSteps);

                    // Packages are acquired again after discovery, before the block's own steps
                    // run, with a condition taken from the block's steps.
                    stepsList.Add(packageAcquisitionStepFactory.CreatePackageAcquisitionStep(
                        "Acquire packages",
                        "Acquire Packages Post Target Discovery",
                        trigger: ExecutionStepStartTrigger.StepStarting,
                        condition: GetAcquirePackagesStepDeploymentCondition(parallelSteps)));
                }

                // The block's own steps always follow any injected steps, in their original order.
                stepsList.AddRange(parallelSteps);
            }

            return stepsList.ToArray();
        }

        IEnumerable<PlannedStep> GetDiscoveryStepsForStep(
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IExecutionPlanDiscoveryContext planDiscoveryContext,
            ExecutionsFeatureConfiguration featuresConfiguration,
            PlannedStep step)
        {
            // A step with no actions yields nothing.
            if (!step.Actions.Any())
                yield break;

            foreach (var action in step.Actions)
            {
                var actionHandler = actionHandlerRegistry.GetHandler(action.ActionType, action.Version);
                // Actions with no registered handler, or whose handler targets no deployment
                // target type, are skipped.
                if (actionHandler == null || actionHandler.DeploymentTargetType == DeploymentTargetType.None)
                    continue;

                // A null feature configuration counts as disabled, so Kubernetes discovery happens
                // only when the flag is explicitly true.
                if (actionHandler.DeploymentTargetType == KubernetesConstants.KubernetesDeploymentTargetType && featuresConfiguration?.IsKubernetesCloudTargetDiscoveryEnabled != true)
                    continue;

                // The latest type provider must exist, support discovery and have the factory
                // succeed; otherwise the action adds no step.
                var typeProvider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(actionHandler.DeploymentTargetType.Id);
                if (typeProvider != null && typeProvider.SupportsDiscovery &&
                    targetDiscoveryStepFactory.TryCreateTargetDiscoveryStep(taskLogFactory, taskLogStackFactory, planDiscoveryContext, typeProvider, step, action, out var discoveryStep))
                {
                    yield return discoveryStep;
                }
            }
        }

        static ExecutionStepCondition GetAcquirePackagesStepDeploymentCondition(IReadOnlyCollection<PlannedStep> parallelSteps)
        {
            // The block's shared condition is reused only when every step has the same one. For
            // example, two steps with the same condition keep it, but mixed conditions fall back
            // to Always, so acquisition runs whichever steps proceed.
            var firstCondition = parallelSteps.First().Condition;
            if (!parallelSteps.All(s => s.Condition == firstCondition))
                return ExecutionStepCondition.Always;

            return firstCondition;
        }

        static List<List<PlannedStep>> GroupStepsByParallelBlocks(IReadOnlyList<PlannedStep> steps)
        {
            var parallelSteps = new List<List<PlannedStep>>();

            // Requires a non-empty list; the first step always opens the first block, whatever its
            // trigger.
            var currentParallelBlock = new List<PlannedStep> { steps[0] };
            foreach (var step in steps.Skip(1))
            {
                // A step started by StepStartedSuccessfully joins the current block; any other
                // trigger closes it and starts a new one. For example, triggers A,
                // StepStartedSuccessfully, B give the blocks [A, second] and [B].
                if (step.StartTrigger == ExecutionStepStartTrigger.StepStartedSuccessfully)
                {
                    currentParallelBlock.Add(step);
                }
                else
                {
                    parallelSteps.Add(currentParallelBlock);
                    currentParallelBlock = new List<PlannedStep> { step };
                }
            }

            // The last open block is added here, since the loop only adds a block when a new one
            // starts.
            parallelSteps.Add(currentParallelBlock);

            return parallelSteps;
        }
    }
}
