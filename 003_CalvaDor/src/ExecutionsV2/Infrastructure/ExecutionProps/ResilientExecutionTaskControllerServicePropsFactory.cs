/*
 * Builds the controller service props for a resilient deployment by pairing the plan and planner
 * with a caching deployment-targets read model, a tag tester preloaded from the tenant tags, and
 * the license checker. The resilient-only parts (instance data, container-resolved services,
 * static process data and feature toggles) are taken from the ProcessExecutionProps argument,
 * which is mandatory here.
 */
using System;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class ResilientExecutionTaskControllerServicePropsFactory : IExecutionTaskControllerServicePropsFactory
    {
        private readonly LicenseCheckerFacade licenseChecker;
        private readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;

        public ResilientExecutionTaskControllerServicePropsFactory(
            IDeploymentTargetsReadModel deploymentTargetsReadModel,
            LicenseCheckerFacade licenseChecker)
        {
            // One caching wrapper is made per factory instance, so every props object this factory
            // creates shares the same cache for as long as the factory lives.
            this.deploymentTargetsReadModel = new CachingV2DeploymentTargetsReadModel(deploymentTargetsReadModel);
            this.licenseChecker = licenseChecker;
        }

        public ExecutionTaskControllerServiceProps Create(
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskLogFactory taskLogFactory,
            IReadOnlyCollection<TenantTag> tags,
            ProcessExecutionProps forResilientOnlyProcessExecutionProps)
        {
            var tagTesterFactory = PreloadedTagTesterFactory.CreateFromTags(tags);

            // A null argument fails with InvalidOperationException before any resilient data is
            // read, even though the tag tester above has already been built.
            if (forResilientOnlyProcessExecutionProps == null)
            {
                throw new InvalidOperationException("ProcessExecutionProps expected for resilient deployment.");
            }

            var processExecutionProps = forResilientOnlyProcessExecutionProps.GetResilientProcessExecutionPropsOrThrow();
            var resilientTaskControllerServiceProps = new ResilientExecutionTaskControllerServiceProps(
                processExecutionProps.OctopusInstanceData,
                processExecutionProps.ServicesResolvedFromContainer,
                processExecutionProps.ProcessStaticData,
                forResilientOnlyProcessExecutionProps.ExecutionFeatureToggles
            );

            return new ExecutionTaskControllerServiceProps(
                plan,
                planner,
                deploymentTargetsReadModel,
                taskLogFactory,
                tagTesterFactory,
                licenseChecker,
                resilientTaskControllerServiceProps);
        }
    }
}
