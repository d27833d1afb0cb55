/*
 * Builds, for one action run, the action handler context together with the deployment
 * service-messages publisher that goes with it. The publisher is created first, from the action's
 * task execution context and the operation cancellation token. Its Publish method is then captured
 * by the script-output handlers inside the command builders. Output from script commands and from
 * step-package Calamari commands therefore flows into the same publisher that the caller receives
 * alongside the context.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedActionHandlerContextAndServiceMessagesPublisher : IActionHandlerContextAndServiceMessagesPublisher
{
    /// <summary>
    /// Delegate that produces a fresh publisher on every Get call, so no two contexts share a
    /// publisher.
    /// </summary>
    readonly IDeploymentServiceMessagesPublisher.Factory serviceMessagePublisherFactory;
    /// <summary>
    /// Handed only to the plain Calamari command builder; the step-package builder never receives
    /// it.
    /// </summary>
    readonly IScriptFileResolver scriptFileResolver;

    public ServiceBasedActionHandlerContextAndServiceMessagesPublisher(
        IDeploymentServiceMessagesPublisher.Factory serviceMessagePublisherFactory,
        IScriptFileResolver scriptFileResolver)
    {
        this.serviceMessagePublisherFactory = serviceMessagePublisherFactory;
        this.scriptFileResolver = scriptFileResolver;
    }

    /// <summary>
    /// The two returned objects belong together, because the context's builders publish through
    /// this exact publisher instance. Each call builds a new pair.
    /// </summary>
    public (IActionHandlerContext actionHandlerContext, IDeploymentServiceMessagesPublisher serviceMessagesPublisher) Get(
        ActionCommand actionCommand, ExecutionsDeploymentTarget executionsDeploymentTarget, TargetManifest targetManifest,
        ITaskLog targetLogContext, IActionHandler handler, IExecutor actionExecutor, string stagedPackagePath,
        IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation,
        ActionContainerDetails actionContainerDetails, IFileNamer fileNamer, bool noOpCommandSupportIsEnabled,
        IExecutionCancellation executionCancellation)
    {
        // Must be created before the context, since the Calamari and script builder factories
        // below close over serviceMessagesPublisher.Publish.
        var serviceMessagesPublisher = serviceMessagePublisherFactory(actionCommand.ToTaskExecutionContext(targetManifest.VariableCollection),
            executionCancellation.OperationCancellationToken);
        // The Calamari builder type is picked each time the factory runs, by the handler's runtime
        // type. A StepPackageStepActionHandler gets a StepPackageCalamariCommandBuilder, which
        // uses the executor and package acquisition info and routes script output to the
        // publisher. Any other handler gets a CalamariCommandBuilder, which uses the file namer,
        // script resolver and staged package path. Raw shell builders are created fresh on each
        // factory call.
        return (new ActionHandlerContext(targetLogContext,
                targetManifest.GetReadOnlyVariables(), actionCommand.CustomProperties, executionsDeploymentTarget,
                actionCommand.Deployment.EnvironmentId,
                actionCommand.Deployment.TenantId, noOpCommandSupportIsEnabled,
                new RawShellCommandBuilderFactory(() => new RawShellCommandBuilder()),
                new CalamariCommandBuilderFactory((flavour, calamariCommand) => handler is not StepPackageStepActionHandler
                    ? new CalamariCommandBuilder(flavour, calamariCommand, fileNamer, targetManifest,
                        scriptFileResolver, stagedPackagePath, actionContainerDetails)
                    : new StepPackageCalamariCommandBuilder(flavour, actionExecutor, targetManifest,
                        packageAcquisitionInformation, actionContainerDetails,
                        new ScriptOutputActionHandler(serviceMessagesPublisher.Publish))),
                new ScriptCommandBuilderFactory(() => new ScriptCommandBuilder(actionExecutor,
                    new ScriptOutputActionHandler(serviceMessagesPublisher.Publish))),
                new CustomActionCommandFactory(customActionCommandFunction =>
                    new CustomActionCommand(customActionCommandFunction)))
            , serviceMessagesPublisher);
    }
}
