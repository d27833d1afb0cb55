/*
 * Builds a ResilientExecutionPlanner for each plan by combining dependencies injected once with
 * inputs given on each call. Create turns the tenant tags into a tag tester factory and makes a
 * package acquisition step factory from this call's log factories. It then picks the target
 * discovery injector by checking a feature toggle. Finally it hands all of these, with the plan,
 * the worker pools and the injected registries, to the planner. The cancellation token is used
 * only for the toggle check.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.TempNoOp;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    public class ResilientExecutionPlannerFactory : IExecutionPlannerFactory
    {
        /// <summary>
        /// The toggle is checked on every Create call and never cached, so a change to it affects
        /// the next planner built.
        /// </summary>
        private readonly ResilientCloudTargetDiscoveryFeatureToggle resilientCloudTargetDiscoveryFeatureToggle;
        private readonly IMachinePlanner v1MachinePlanner;
        private readonly IConfigurationReadModel configurationReadModel;
        private readonly IActionHandlerRegistry actionHandlerRegistry;
        private readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        private readonly ITargetDiscoveryStepFactory targetDiscoveryStepFactory;
        private readonly IStepInjectorRegistry stepInjectorRegistry;

        public ResilientExecutionPlannerFactory(
            ResilientCloudTargetDiscoveryFeatureToggle resilientCloudTargetDiscoveryFeatureToggle,
            IMachinePlanner v1MachinePlanner,
            IConfigurationReadModel configurationReadModel,
            IActionHandlerRegistry actionHandlerRegistry,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ITargetDiscoveryStepFactory targetDiscoveryStepFactory,
            IStepInjectorRegistry stepInjectorRegistry)
        {
            this.resilientCloudTargetDiscoveryFeatureToggle = resilientCloudTargetDiscoveryFeatureToggle;
            this.v1MachinePlanner = v1MachinePlanner;
            this.configurationReadModel = configurationReadModel;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.targetDiscoveryStepFactory = targetDiscoveryStepFactory;
            this.stepInjectorRegistry = stepInjectorRegistry;
        }

        public async Task<BaseExecutionPlanner> Create(
            ExecutionPlan plan,
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IReadOnlyCollection<TenantTag> tags,
            IReadOnlyCollection<ExecutionsWorkerPool> workerPools,
            CancellationToken cancellationToken)
        {
            // The tag tester is built from the tags passed to this call only, so each planner
            // tests against its own tenant tags.
            var tagTesterFactory = PreloadedTagTesterFactory.CreateFromTags(tags);

            // A new step factory is made on each call because it wraps this call's log factories.
            // The same instance goes to the discovery injector and to the planner.
            var packageAcquisitionStepFactory = new PackageAcquisitionStepFactory(taskLogFactory, taskLogStackFactory);
            var targetDiscoveryStepInjector = await GetTargetDiscoveryStepInjector(packageAcquisitionStepFactory, cancellationToken);

            return new ResilientExecutionPlanner(
                plan,
                v1MachinePlanner,
                tagTesterFactory,
                taskLogFactory,
                packageAcquisitionStepFactory,
                targetDiscoveryStepInjector,
                workerPools,
                stepInjectorRegistry,
                taskLogStackFactory);
        }

        /// <summary>
        /// Returns a TargetDiscoveryStepInjector only when the toggle is on, and a
        /// TempNoOpTargetDiscoveryStepInjector otherwise, so the planner always receives an
        /// injector. The configuration read model, the action handler and target type registries,
        /// and the discovery step factory are used only in the enabled branch.
        /// </summary>
        async Task<ITargetDiscoveryStepInjector> GetTargetDiscoveryStepInjector(
            PackageAcquisitionStepFactory packageAcquisitionStepFactory,
            CancellationToken cancellationToken)
        {
            if (await resilientCloudTargetDiscoveryFeatureToggle.IsEnabled(cancellationToken))
            {
                return new TargetDiscoveryStepInjector(
                    configurationReadModel,
                    actionHandlerRegistry,
                    deploymentTargetTypeRegistry,
                    targetDiscoveryStepFactory,
                    packageAcquisitionStepFactory);
            }

            return new TempNoOpTargetDiscoveryStepInjector();
        }
    }
}
