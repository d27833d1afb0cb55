/*
 * Runs an ad hoc action, or uploads a file, on the machine it belongs on. A null machine means the
 * built-in worker. A deployment target is used directly, unless its endpoint runs on a worker, in
 * which case the built-in worker or a leased worker is used. A worker is used as given. Dispatch
 * builds a TargetManifest and a script ticket and picks a route by machine type. Each route
 * creates an executor and a file namer and hands them to InvokeActionHandler, which builds the
 * context, asks the caller's builder for a command and runs it through a visitor. After a result
 * comes back, Dispatch logs the exit code, processes service messages against the manifest's
 * variables and throws unless the result counts as successful.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Workers;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    /// <summary>
    /// Every call builds its own manifest, ticket, executors, visitor and context, so the fields
    /// hold only the services those steps use.
    /// </summary>
    public class AdHocActionDispatcher : IAdHocActionDispatcher
    {
        readonly ITaskContext taskContext;
        readonly IExecutorFactory executorFactory;
        readonly IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory;
        readonly IWorkerLeaserFactory workerLeaserFactory;
        readonly IEndpointService endpointService;
        readonly IServiceMessageProcessor serviceMessageProcessor;
        readonly IActionContainerDetailsService actionContainerDetailsService;
        readonly IScriptFileResolver scriptFileResolver;
        /// <summary>
        /// Not injected: the constructor creates it, so the file namers used for each route come
        /// from this one instance.
        /// </summary>
        readonly IFileNamerFactory fileNamerFactory;
        /// <summary>
        /// Read on every InvokeActionHandler call and passed to the handler context as
        /// noOpCommandSupportIsEnabled.
        /// </summary>
        readonly UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle;

        public AdHocActionDispatcher(
            ITaskContext taskContext,
            IExecutorFactory executorFactory,
            IBuiltInWorkerExecutorFactory builtInWorkerExecutorFactory,
            IWorkerLeaserFactory workerLeaserFactory,
            IEndpointService endpointService,
            IServiceMessageProcessor serviceMessageProcessor,
            IActionContainerDetailsService actionContainerDetailsService,
            IScriptFileResolver scriptFileResolver,
            UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle)
        {
            this.taskContext = taskContext;
            this.executorFactory = executorFactory;
            this.builtInWorkerExecutorFactory = builtInWorkerExecutorFactory;
            this.workerLeaserFactory = workerLeaserFactory;
            this.endpointService = endpointService;
            this.serviceMessageProcessor = serviceMessageProcessor;
            this.actionContainerDetailsService = actionContainerDetailsService;
            this.scriptFileResolver = scriptFileResolver;
            this.useNoOpCommandWhenSkippingFeatureToggle = useNoOpCommandWhenSkippingFeatureToggle;
            // Built here rather than taken as a parameter, which is why the constructor has one
            // parameter fewer than there are fields.
            fileNamerFactory = new FileNamerFactory();
        }

        /// <summary>
        /// The variables argument may be null. The returned result has already passed
        /// service-message processing and the success check, so a caller never receives a failed
        /// result from here.
        /// </summary>
        public async Task<IActionHandlerResult> Dispatch(
            ExecutionsMachine machine,
            ActionHandlerCommandBuilder actionHandlerCommandBuilder,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            VariableCollection variables,
            ActionCustomProperties actionCustomProperties)
        {
            // A null collection becomes an empty one, so the manifest, the scoped variables and
            // the service-message processor all get a collection rather than null.
            var targetManifest = new TargetManifest(variables ?? new VariableCollection());
            // One ticket per Dispatch call, derived from the task id. The target and worker routes
            // pass it to their executors and file namers, while the built-in route ignores it.
            var scriptTicket = ScriptTicketFactory.Create(taskContext.TaskId);

            IActionHandlerResult result;
            switch (machine)
            {
                // Type patterns never match null, so this explicit case is what sends a null
                // machine to the built-in worker instead of the default throw.
                case null:
                    result = await ExecuteOnCalvaDor(actionHandlerCommandBuilder, targetManifest, taskLog, actionCustomProperties, cancellationToken);
                    break;
                // A deployment target may still end up running on the built-in worker or a leased
                // worker, depending on its endpoint; see ExecuteOnDeploymentTarget.
                case ExecutionsDeploymentTarget deploymentTarget:
                    result = await ExecuteOnDeploymentTarget(deploymentTarget, actionHandlerCommandBuilder, targetManifest, taskLog, scriptTicket, actionCustomProperties, cancellationToken);
                    break;
                case ExecutionsWorker worker:
                    result = await ExecuteOnWorker(targetManifest, worker, actionHandlerCommandBuilder, taskLog, scriptTicket, actionCustomProperties, cancellationToken);
                    break;
                // Any other ExecutionsMachine subtype is reported as a controlled failure before
                // anything runs.
                default:
                    throw new ControlledFailureException("Unknown machine type");
            }

            // Logged before processing and the success check, so the exit code appears in the task
            // log even when the check then throws.
            taskLog.Verbose("Exit code: " + result.ExitCode);
            // Processing happens before the success check, so service messages written by a
            // failing script are still handled before the exception is raised.
            await serviceMessageProcessor.Process(
                taskLog,
                result,
                targetManifest.VariableCollection,
                CancellationToken.None); // don't allow service messages to be stopped once we have a result.

            // This is the only point where a failed result turns into an exception; the routes
            // above return results without judging them.
            SuccessArbitrator.ThrowIfNotSuccessful(result);
            return result;
        }

        /// <summary>
        /// Uploads a file to a deployment target or worker without running the post-script
        /// service-message handler.
        /// </summary>
        public async Task<Octopus.Tentacle.Contracts.UploadResult> Upload(
            ExecutionsMachine machine,
            string fileName,
            DataStream data,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Uploads get their own ticket from the same task id, built the same way as in
            // Dispatch.
            var scriptTicket = ScriptTicketFactory.Create(taskContext.TaskId);
            // Unlike Dispatch there is no null case, so a null machine falls through to the
            // default and throws.
            switch (machine)
            {
                case ExecutionsDeploymentTarget deploymentTarget:
                    return await UploadOnExecutionTarget(deploymentTarget, fileName, data, taskLog, scriptTicket, cancellationToken);
                case ExecutionsWorker worker:
                    return await UploadOnWorker(worker, fileName, data, taskLog, scriptTicket, cancellationToken);
                default:
                    throw new ControlledFailureException("Unknown machine type");
            }
        }

        /// <summary>
        /// Follows the same three-way choice as ExecuteOnDeploymentTarget: the target itself, the
        /// built-in worker, or a leased worker.
        /// </summary>
        async Task<Octopus.Tentacle.Contracts.UploadResult> UploadOnExecutionTarget(
            ExecutionsDeploymentTarget deploymentTarget,
            string fileName,
            DataStream data,
            ITaskLog taskLog,
            ScriptTicket scriptTicket,
            CancellationToken cancellationToken)
        {
            // Endpoints that do not run on a worker are reached directly, with an executor created
            // for the target.
            if (!deploymentTarget.Endpoint.RunsOnWorker)
            {
                var executor = await executorFactory.Create(deploymentTarget, scriptTicket, cancellationToken);
                return await executor.UploadFile(fileName, data, taskLog, cancellationToken);
            }

            // The built-in worker executor is created without the script ticket.
            if (await workerLeaserFactory.WouldLeaseBuiltInWorkerForTarget(deploymentTarget, cancellationToken))
            {
                var builtInExecutor = await builtInWorkerExecutorFactory.Create(cancellationToken);
                return await builtInExecutor.UploadFile(fileName, data, taskLog, cancellationToken);
            }

            // The lease is disposed when the await using block exits, after the upload has
            // finished or thrown, so the worker is held only for the upload.
            var workerLeaser = ReleaseWorkersILeased.NewWorkerReleaser(workerLeaserFactory, endpointService, taskContext.TaskId, deploymentTarget);
            await using (var workerLease = await workerLeaser.Lease(taskLog, cancellationToken))
            {
                var workerExecutor = await executorFactory.Create(workerLease.Worker, scriptTicket, cancellationToken);
                return await workerExecutor.UploadFile(fileName, data, taskLog, cancellationToken);
            }
        }

        /// <summary>
        /// Uploads to an explicit worker need no lease, since the worker is already chosen.
        /// </summary>
        async Task<Octopus.Tentacle.Contracts.UploadResult> UploadOnWorker(
            ExecutionsWorker worker,
            string fileName,
            DataStream data,
            ITaskLog taskLog,
            ScriptTicket scriptTicket,
            CancellationToken cancellationToken)
        {
            var executor = await executorFactory.Create(worker, scriptTicket, cancellationToken);
            return await executor.UploadFile(fileName, data, taskLog, cancellationToken);
        }

        /// <summary>
        /// Runs the action on the given worker, with a file namer made for that worker and its
        /// ticket.
        /// </summary>
        async Task<IActionHandlerResult> ExecuteOnWorker(
            TargetManifest targetManifest,
            ExecutionsWorker worker,
            ActionHandlerCommandBuilder actionHandlerCommandBuilder,
            ITaskLog taskLog,
            ScriptTicket scriptTicket,
            ActionCustomProperties actionCustomProperties,
            CancellationToken cancellationToken)
        {
            // The activity is disposed when the method returns, so the span covers executor
            // creation and the whole handler run.
            using var unused = ExecutionsActivitySources.ExecutionsV2.StartActivity("AdHocActionDispatcher.ExecuteOnWorker", System.Diagnostics.ActivityKind.Internal);
            // Built from the manifest's variables, so all later reads, including container
            // details, see the same action and target scope.
            var variables = new ActionAndTargetScopedVariables(targetManifest.GetVariables());

            var workerExecutor = await executorFactory.Create(worker, scriptTicket, cancellationToken);
            var fileNamer = fileNamerFactory.CreateForMachine(worker, scriptTicket);
            return await InvokeActionHandler(worker, actionHandlerCommandBuilder, variables, workerExecutor, fileNamer, targetManifest, taskLog, cancellationToken, actionCustomProperties);
        }

        /// <summary>
        /// Runs on the built-in worker. It passes a null target, so the context has no deployment
        /// target and the step-package builder is never chosen.
        /// </summary>
        async Task<IActionHandlerResult> ExecuteOnCalvaDor(
            ActionHandlerCommandBuilder actionHandlerCommandBuilder,
            TargetManifest targetManifest,
            ITaskLog taskLog,
            ActionCustomProperties actionCustomProperties,
            CancellationToken cancellationToken)
        {
            using var unused = ExecutionsActivitySources.ExecutionsV2.StartActivity("AdHocActionDispatcher.ExecuteOnCalvaDor", System.Diagnostics.ActivityKind.Internal);
            var variables = new ActionAndTargetScopedVariables(targetManifest.GetVariables());

            var executor = await builtInWorkerExecutorFactory.Create(cancellationToken);
            // The default file namer takes no ticket, unlike the machine-specific namers.
            var fileNamer = fileNamerFactory.CreateDefaultFileNamer();
            return await InvokeActionHandler(null, actionHandlerCommandBuilder, variables, executor, fileNamer, targetManifest, taskLog, cancellationToken, actionCustomProperties);
        }

        /// <summary>
        /// The target is passed to InvokeActionHandler on every route, even when the work runs on a
        /// worker, so the context always sees the real deployment target.
        /// </summary>
        async Task<IActionHandlerResult> ExecuteOnDeploymentTarget(
            ExecutionsDeploymentTarget deploymentTarget,
            ActionHandlerCommandBuilder actionHandlerCommandBuilder,
            TargetManifest targetManifest,
            ITaskLog taskLog,
            ScriptTicket scriptTicket,
            ActionCustomProperties actionCustomProperties,
            CancellationToken cancellationToken)
        {
            using var unused = ExecutionsActivitySources.ExecutionsV2.StartActivity("AdHocActionDispatcher.ExecuteOnDeploymentTarget", System.Diagnostics.ActivityKind.Internal);
            var variables = new ActionAndTargetScopedVariables(targetManifest.GetVariables());

            // Direct route: the executor and the file namer are both created for the target
            // itself.
            if (!deploymentTarget.Endpoint.RunsOnWorker)
            {
                var executor = await executorFactory.Create(deploymentTarget, scriptTicket, cancellationToken);
                var fileNamer = fileNamerFactory.CreateForMachine(deploymentTarget, scriptTicket);
                return await InvokeActionHandler(deploymentTarget, actionHandlerCommandBuilder, variables, executor, fileNamer, targetManifest, taskLog, cancellationToken, actionCustomProperties);
            }

            // When the built-in worker would be leased, the action runs there with the default
            // file namer rather than one tied to the target.
            if (await workerLeaserFactory.WouldLeaseBuiltInWorkerForTarget(deploymentTarget, cancellationToken))
            {
                var builtInWorkerExecutor = await builtInWorkerExecutorFactory.Create(cancellationToken);
                var inHouseFileNamer = fileNamerFactory.CreateDefaultFileNamer();
                return await InvokeActionHandler(deploymentTarget, actionHandlerCommandBuilder, variables, builtInWorkerExecutor, inHouseFileNamer, targetManifest, taskLog, cancellationToken, actionCustomProperties);
            }

            // Builds a releaser for a worker leased on behalf of this target under the current
            // task id.
            var selfReleasingWorker = ReleaseWorkersILeased
                .NewWorkerReleaser(workerLeaserFactory, endpointService, taskContext.TaskId, deploymentTarget);

            // Returning inside the block still awaits InvokeActionHandler first, so the lease is
            // released only after the action has finished or failed.
            await using (var workerLease = await selfReleasingWorker.Lease(taskLog, cancellationToken))
            {
                var workerExecutor = await executorFactory.Create(workerLease.Worker, scriptTicket, cancellationToken);
                // File names follow the leased worker, where the files will live, while the
                // context still names the deployment target.
                var fileNamer = fileNamerFactory.CreateForMachine(workerLease.Worker, scriptTicket);
                return await InvokeActionHandler(deploymentTarget, actionHandlerCommandBuilder, variables, workerExecutor, fileNamer, targetManifest, taskLog, cancellationToken, actionCustomProperties);
            }
        }

        /// <summary>
        /// A null target is possible only from the built-in route of Dispatch.
        /// </summary>
        async Task<IActionHandlerResult> InvokeActionHandler(
            ExecutionsMachine? target,
            ActionHandlerCommandBuilder actionHandlerCommandBuilder,
            ActionAndTargetScopedVariables actionAndTargetScopedVariables,
            IExecutor executor,
            IFileNamer fileNamer,
            TargetManifest targetManifest,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            ActionCustomProperties actionCustomProperties)
        {
            // These container details are shared by the Calamari executor and by both Calamari
            // command builders made below.
            var details = await actionContainerDetailsService.ResolveDetailsFromVariables(actionAndTargetScopedVariables, cancellationToken);

            // Both command executors wrap the same executor, so either kind of command runs on the
            // machine the route chose.
            var calamariCommandExecutor = new CalamariCommandExecutor(executor, taskLog, scriptFileResolver, details, null);
            var shellCommandExecutor = new RawShellCommandExecutor(executor, taskLog, null);
            // The visitor receives the built command and picks the Calamari or raw-shell executor
            // to run it.
            var visitor = new ActionCommandExecutorVisitor(taskLog, calamariCommandExecutor, shellCommandExecutor);

            // Checked on every invocation rather than once in the constructor, so a toggle change
            // applies to the next action.
            var useNoOp = await useNoOpCommandWhenSkippingFeatureToggle.IsEnabled(cancellationToken);

            // No environment or tenant is supplied for ad hoc actions, and the builders are
            // factories, so the handler creates one only when it needs it.
            var actionHandlerContext = new ActionHandlerContext(
                taskLog, actionAndTargetScopedVariables,
                customProperties: actionCustomProperties,
                deploymentTarget: target as ExecutionsDeploymentTarget,
                environmentId: null,
                tenantId: null,
                noOpCommandSupportIsEnabled: useNoOp,
                rawShellCommandBuilderFactory: () => new RawShellCommandBuilder(),
                calamariCommandBuilderFactory: (flavour, calamariCommand) =>
                {
                    // For a null target, the null-conditional gives null, the type test fails, and
                    // the ordinary Calamari builder is used.
                    if (target?.Endpoint is ExecutionsStepPackageEndpoint)
                    {
                        return new StepPackageCalamariCommandBuilder(flavour, executor, targetManifest, details, null);
                    }

                    return new CalamariCommandBuilder(flavour, calamariCommand, fileNamer, targetManifest, scriptFileResolver, null, details);
                },
                scriptCommandBuilderFactory: () => new ScriptCommandBuilder(executor, null),
                customActionCommandFactory: customActionCommandFunction => new CustomActionCommand(customActionCommandFunction)
            );

            try
            {
                // The builder must run and accept the visitor before ExecuteCommand, because
                // accepting is how the visitor learns which command and executor to run.
                actionHandlerCommandBuilder(actionHandlerContext).Accept(visitor);

                return await visitor.ExecuteCommand(cancellationToken);
            }
            catch (KnownDeploymentFailureException e)
            {
                // Only known deployment failures are rewrapped, keeping the message and the inner
                // exception; any other exception passes through unchanged.
                throw new ControlledFailureException(e.Message, e);
            }
        }
    }
}
