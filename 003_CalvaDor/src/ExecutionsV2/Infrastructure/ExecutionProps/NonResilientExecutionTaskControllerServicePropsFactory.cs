/*
 * Builds ExecutionTaskControllerServiceProps for the non-resilient pipeline. It combines the plan,
 * planner and task log factory from each call with the tag tester factory, deployment targets read
 * model and license checker injected once. The resilient-only props argument is not forwarded.
 */
using System.Collections.Generic;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class NonResilientExecutionTaskControllerServicePropsFactory : IExecutionTaskControllerServicePropsFactory
{
    readonly BaseTagTesterFactory tagTesterFactory;
    readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;
    readonly LicenseCheckerFacade licenseChecker;

    public NonResilientExecutionTaskControllerServicePropsFactory(BaseTagTesterFactory tagTesterFactory, IDeploymentTargetsReadModel deploymentTargetsReadModel, LicenseCheckerFacade licenseChecker)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.deploymentTargetsReadModel = deploymentTargetsReadModel;
        this.licenseChecker = licenseChecker;
    }
    /// <summary>
    /// Each call creates a new props object; the injected collaborators are shared across all of
    /// them.
    /// </summary>
    public ExecutionTaskControllerServiceProps Create(ExecutionPlan plan,
        BaseExecutionPlanner planner,
        ITaskLogFactory taskLogFactory,
        IReadOnlyCollection<TenantTag> tags,
        ProcessExecutionProps forResilientOnlyProcessExecutionProps)
    {
        return new ExecutionTaskControllerServiceProps(
            plan,
            planner,
            deploymentTargetsReadModel,
            taskLogFactory,
            tagTesterFactory,
            licenseChecker,
            // Only the resilient pipeline has resilient controller props.
            null);
    }
}
