/*
 * Builds, in one synchronous call, an action handler context and its matching deployment service
 * messages publisher, returned together as a tuple. Inputs cover the action command, the
 * deployment target and its manifest, a target task log, the handler and executor, and the staged
 * package path. They also include package acquisition information, container details, a file
 * namer, a flag for no-op command support and an execution cancellation.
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
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionHandlerContextAndServiceMessagesPublisher
{
    (IActionHandlerContext actionHandlerContext, IDeploymentServiceMessagesPublisher serviceMessagesPublisher) Get(
        ActionCommand actionCommand,
        ExecutionsDeploymentTarget executionsDeploymentTarget,
        TargetManifest targetManifest,
        ITaskLog targetLogContext,
        IActionHandler handler,
        IExecutor actionExecutor,
        string stagedPackagePath,
        IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation,
        ActionContainerDetails actionContainerDetails,
        IFileNamer fileNamer,
        bool noOpCommandSupportIsEnabled,
        IExecutionCancellation executionCancellation);
}
