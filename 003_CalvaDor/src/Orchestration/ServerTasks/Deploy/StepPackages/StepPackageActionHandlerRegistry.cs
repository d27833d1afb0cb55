/*
 * Holds the action handlers that are created for step packages at run time, each paired with a
 * deployment action definition. AddStep and AddHealthCheck build a handler through an injected
 * factory delegate. Add then wraps it in an adapter definition and appends both under one lock, so
 * the two lists stay in step. Readers get copies taken under the same lock, so they can enumerate
 * while other threads add. Nothing is removed or deduplicated, so adding the same package twice
 * yields two handlers.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Orchestration;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public partial class StepPackageActionHandlerRegistry : IStepPackageActionHandlerRegistry
{
    /// <summary>
    /// Guards both lists; every read and write of them takes this lock.
    /// </summary>
    readonly object gate = new();
    readonly List<IVersionedActionHandler> actionHandlers = [];
    readonly List<IDeploymentActionDefinition> deploymentActionDefinitions = [];
    readonly StepPackageStepActionHandler.Factory stepPackageActionHandlerFactory;
    readonly StepPackageDeploymentTargetHealthCheckActionHandler.Factory stepPackageDeploymentTargetFactory;

    public StepPackageActionHandlerRegistry(
        StepPackageStepActionHandler.Factory stepPackageActionHandlerFactory,
        StepPackageDeploymentTargetHealthCheckActionHandler.Factory stepPackageDeploymentTargetFactory)
    {
        this.stepPackageActionHandlerFactory = stepPackageActionHandlerFactory;
        this.stepPackageDeploymentTargetFactory = stepPackageDeploymentTargetFactory;
    }

    public IEnumerable<IVersionedActionHandler> ActionHandlers
    {
        get
        {
            lock (gate)
            {
                // Copies under the lock so callers never enumerate the live list while Add changes
                // it.
                return actionHandlers.ToList();
            }
        }
    }

    public IEnumerable<IDeploymentActionDefinition> DeploymentActionDefinitions
    {
        get
        {
            lock (gate)
            {
                return deploymentActionDefinitions.ToList();
            }
        }
    }

    //We cannot register singletons via dependency injection without some jiggery pokery with keyed lifespans. So this is the next best thing.
    public IActionHandler AddStep(DeploymentStepStepPackage stepPackage)
    {
        var handler = ForStep(stepPackage);
        Add(handler);
        return handler;
    }

    public IActionHandler AddHealthCheck(DeploymentTargetStepPackage stepPackage)
    {
        var deploymentTargetActionHandler = ForHealthCheck(stepPackage);
        Add(deploymentTargetActionHandler);
        return deploymentTargetActionHandler;
    }

    void Add(IVersionedActionHandler actionHandler)
    {
        // The adapter is built outside the lock; only the two appends need mutual exclusion.
        var deploymentActionDefinition = new StepPackageDeploymentActionDefinitionAdapter(actionHandler);

        lock (gate)
        {
            actionHandlers.Add(actionHandler);
            deploymentActionDefinitions.Add(deploymentActionDefinition);
        }
    }

    IVersionedActionHandler ForStep(DeploymentStepStepPackage stepPackage) => stepPackageActionHandlerFactory(stepPackage);

    /// <summary>
    /// Health check handlers are built from the package's target metadata only, not from the whole
    /// package.
    /// </summary>
    IVersionedActionHandler ForHealthCheck(DeploymentTargetStepPackage stepPackage) => stepPackageDeploymentTargetFactory(stepPackage.TargetMetadata);
}
