/*
 * Builds, for one action on one deployment target, the pair of objects a handler runs with: an
 * action handler context and a service messages publisher. The context takes the target manifest's
 * read-only variables, the action command's custom properties, and the deployment's environment
 * and tenant ids. Command builders go in as factories, so a builder is only made when the handler
 * asks for one, and each call makes a new one. The publisher is always a new
 * NoOpServiceMessagesPublisher.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedActionHandlerContextAndServiceMessagesPublisher : IActionHandlerContextAndServiceMessagesPublisher
    {
        public (IActionHandlerContext, IDeploymentServiceMessagesPublisher) Get(
            ActionCommand actionCommand,
            ExecutionsDeploymentTarget deploymentTarget,
            TargetManifest targetManifest,
            ITaskLog taskLogForActionAndTarget,
            IActionHandler handler,
            IExecutor actionExecutor,
            string stagedPackagePath,
            IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation,
            ActionContainerDetails actionContainerDetails,
            IFileNamer fileNamer,
            bool noOpCommandSupportIsEnabled,
            IExecutionCancellation executionCancellation)
        {
            // The script command builder factory always yields an
            // ExceptionThrowingScriptCommandBuilder. The custom action factory wraps whatever
            // function the handler passes in a new CustomActionCommand.
            return (
                new ActionHandlerContext(
                    taskLogForActionAndTarget,
                    targetManifest.GetReadOnlyVariables(),
                    actionCommand.CustomProperties,
                    deploymentTarget,
                    actionCommand.Deployment.EnvironmentId,
                    actionCommand.Deployment.TenantId,
                    noOpCommandSupportIsEnabled,
                    rawShellCommandBuilderFactory: () => new RawShellCommandBuilder(),
                    calamariCommandBuilderFactory: (flavour, calamariCommand) =>
                    {
                        // The handler type is checked each time the factory is called. A
                        // StepPackageStepActionHandler gets a StepPackageCalamariCommandBuilder
                        // with the package acquisition information, an ExceptionThrowingExecutor
                        // and no script output handler, and the calamariCommand argument is not
                        // passed on. Any other handler gets a CalamariCommandBuilder that uses the
                        // file namer, the staged package path and a new ScriptFileResolver.
                        return handler is StepPackageStepActionHandler
                            ? new StepPackageCalamariCommandBuilder(flavour, new ExceptionThrowingExecutor(), targetManifest, packageAcquisitionInformation, actionContainerDetails, scriptOutputActionHandler: null)
                            : new CalamariCommandBuilder(flavour, calamariCommand, fileNamer, targetManifest, new ScriptFileResolver(), stagedPackagePath, actionContainerDetails);
                    },
                    scriptCommandBuilderFactory: () => new ExceptionThrowingScriptCommandBuilder(),
                    customActionCommandFactory: (customActionCommandFunction) => new CustomActionCommand(customActionCommandFunction)),
                new NoOpServiceMessagesPublisher());
        }
    }
}
