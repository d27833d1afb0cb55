/*
 * Runs health checks for deployment targets that are checked by dispatching an action handler's
 * command, and saves the outcome. Both public entry points go through
 * PerformHealthCheckAndSaveResult. It calls PerformHealthCheck and then passes the summary to the
 * machine updater, with this instance as the IMachineEntityUpdater, so UpdateWhenOnline is the
 * write-back used for these targets. PerformHealthCheck gathers machine-scoped variables, enabled
 * feature toggle names, container package variables, the Calamari location and account variables
 * into one VariableCollection. It then picks the handler from the step package or the target type
 * registry and dispatches it. An exception on the way becomes a failed script result, and the
 * failure detector decides whether that fails the check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.FeatureToggles;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.ExecutionsV2;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;
using ILog = Octopus.Diagnostics.ILog;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public partial class VirtualTargetHealthProvider : IMachineHealthProvider, IMachineEntityUpdater
    {
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IKeyValueStore keyValueStore;
        readonly ITaskLogStackFactory taskLogStackFactory;
        readonly IActionHandlerRegistry actionHandlerRegistry;
        readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        readonly IHealthCheckAccountContributor accountContributor;
        readonly IAdHocActionDispatcher adHocActionDispatcher;
        readonly IEndpointService endpointService;
        readonly IMachineUpdater machineUpdater;
        readonly IFailureDetector failureDetector;
        /// <summary>
        /// Holds every registered toggle; only the enabled ones are passed on, as a comma-separated
        /// list of names.
        /// </summary>
        readonly IEnumerable<InstanceFeatureToggle> featureToggles;

        public VirtualTargetHealthProvider(
            IMachineVariableCollector machineVariableCollector,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IKeyValueStore keyValueStore,
            ITaskLogStackFactory taskLogStackFactory,
            IActionHandlerRegistry actionHandlerRegistry,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            IHealthCheckAccountContributor accountContributor,
            IAdHocActionDispatcher adHocActionDispatcher,
            IEndpointService endpointService,
            IMachineUpdater machineUpdater,
            IFailureDetector failureDetector,
            IEnumerable<InstanceFeatureToggle> featureToggles)
        {
            this.machineVariableCollector = machineVariableCollector;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.keyValueStore = keyValueStore;
            this.taskLogStackFactory = taskLogStackFactory;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.accountContributor = accountContributor;
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.endpointService = endpointService;
            this.machineUpdater = machineUpdater;
            this.failureDetector = failureDetector;
            this.featureToggles = featureToggles;
        }

        /// <summary>
        /// The save always follows the check, even when dispatch failed, because PerformHealthCheck
        /// catches errors from its main steps and returns a summary instead.
        /// </summary>
        async Task<IMachineHealthSummary> PerformHealthCheckAndSaveResult(
            Machine machine,
            CancellationToken cancellationToken,
            ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
        {
            var machineHealthSummary = await PerformHealthCheck(machine, exceptionHandling, cancellationToken);
            
            await machineUpdater.UpdateMachine(machineHealthSummary.MachineId, machineHealthSummary.State,
                machineHealthSummary.Details, this, cancellationToken);

            return machineHealthSummary;
        }

        async Task<IMachineHealthSummary> PerformHealthCheck(Machine machine, ExceptionHandling exceptionHandling, CancellationToken cancellationToken)
        {
            // Cloud regions have nothing to run, so they get an Unknown status with no details,
            // and nothing is dispatched.
            if (machine.Endpoint.DeploymentTargetType == CloudRegionEndpoint.CloudRegionDeploymentTargetType)
            {
                return new MachineHealthSummary(machine.Id.ToMachineId(), MachineStatus.Unknown, false, MachineDescriptionProvider.GetDescription(machine, null));
            }

            // Stays false on success. Only the failure detector can set it, and only after an
            // exception.
            var causesHealthCheckToFail = false;
            IScriptRunResult result;

            try
            {
                var taskLog = taskLogStackFactory.PeekTaskLog();
                
                // Only deployment targets can be checked here. Any other machine type throws, and
                // the catch below reports it like any other error.
                if (machine is not DeploymentTarget deploymentTarget)
                    throw new InvalidOperationException($"Expected machine to be a {nameof(DeploymentTarget)} for {nameof(VirtualTargetHealthProvider)} but received a {machine.GetType()}");

                var machineScopedVariables = await machineVariableCollector.CollectMachineScopedVariables(
                    new[] { deploymentTarget }, deploymentTarget.EnvironmentIds.First(), cancellationToken);

                var variables = new VariableCollection(machineScopedVariables);
                
                CollectFeatureToggleVariables(variables);

                // Feeds are read inside a unit of work opened just for adding container package
                // variables.
                await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IPackageFeedFactory>(
                    async (queryExecutor, packageFeedFactory, ct) =>
                    {
                        await ContributeTargetPackages(deploymentTarget.Endpoint, variables, queryExecutor,
                            packageFeedFactory, ct);
                    }, cancellationToken, nameof(PerformHealthCheck));

                // When the store holds no Calamari path, or only whitespace, neither Calamari
                // variable is added and the dispatch runs without them.
                var calamariPackagePath = keyValueStore.Get("Octopus.Calamari.Executable");
                if (!string.IsNullOrWhiteSpace(calamariPackagePath))
                {
                    variables.Add(SpecialVariables.Calamari.Executable, calamariPackagePath);
                    variables.Add(SpecialVariables.Calamari.CopyWorkingDirectoryIncludingKeyTo, "true");
                }
                
                IActionHandler? actionHandler;
                // Step package targets name their handler directly by id and version. All other
                // targets get it from their target type's provider, and each missing piece throws
                // into the catch.
                if (deploymentTarget.Endpoint is StepPackageEndpoint stepPackageEndpoint)
                {
                    actionHandler = actionHandlerRegistry.GetHandler(
                        stepPackageEndpoint.StepPackageId,
                        stepPackageEndpoint.StepPackageVersion
                    );
                    if (actionHandler is null)
                        throw new InvalidOperationException(
                            $"Unable to get step package handler for Target '{deploymentTarget.Name}' with StepPackage Id '{stepPackageEndpoint.StepPackageId}' and Version '{stepPackageEndpoint.StepPackageVersion}'");
                }
                else
                {
                    var typeProvider = deploymentTargetTypeRegistry.GetTypeProviderById(machine.Endpoint.DeploymentTargetType.Id, null);
                    
                    if (typeProvider == null)
                        throw new InvalidOperationException(
                            $"Unable to get the {nameof(DeploymentTargetType)} for ID: '{machine.Endpoint.DeploymentTargetType.Id}'  for machine '{machine.Name}'");
                    
                    actionHandler = typeProvider.HealthCheckActionHandlerForTargetType;
                    
                    if (actionHandler is null)
                        throw new InvalidOperationException(
                            $"Unable to get a Health Check Action Handler for {nameof(DeploymentTargetType)}: '{typeProvider.DeploymentTargetType.Id}' for machine '{machine.Name}'");
                }
                
                // The child log is created from the collection's sensitive values. It is the log
                // used for account contribution, command building and dispatch.
                var childContext = taskLog.ChildContext(new TaskLogStateId(), variables.GetSensitiveValues());

                // Account variables are added after the child log exists and before dispatch, so
                // the dispatched command receives them in the same collection.
                await accountContributor.Contribute(deploymentTarget, variables, childContext, cancellationToken);
                
                var machineForDispatching = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
                
                var actionResult = await adHocActionDispatcher.Dispatch(
                    machineForDispatching,
                    new ActionHandlerCommandBuilder(context => actionHandler.GetCommand(context, childContext)),
                    childContext, 
                    cancellationToken,
                    variables
                );

                // The handler's result supplies the machine status and details that go into the
                // summary.
                result = ScriptRunResult.FromActionHandlerResult(actionResult);
            }
            catch (Exception ex)
            {
                // The exception is turned into a result as well, so a summary is still produced.
                // Whether it counts as a failed check depends on the detector and the
                // exceptionHandling mode.
                result = ScriptRunResult.FromException(ex);
                causesHealthCheckToFail = await failureDetector.DoesExceptionFailHealthCheck(ex, machine, exceptionHandling, cancellationToken);
            }

            var description = MachineDescriptionProvider.GetDescription(machine, null);

            return new MachineHealthSummary(machine.Id.ToMachineId(), result.GetMachineStatus(), causesHealthCheckToFail, description, result.GetDetails());
        }

        /// <summary>
        /// This is the write-back used when this provider is passed to the machine updater. The
        /// status comes from the argument, and no version, certificate algorithm, framework
        /// description or precheck is recorded. The upgrade status is Unknown and the Calamari flag
        /// is passed as true.
        /// </summary>
        public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken)
        {
            // The completed task only keeps the async signature; the update itself is synchronous.
            await Task.CompletedTask;
            machine.Online(machineStatus, null, UpgradeStatus.Unknown, true, null, null, null);
        }

        /// <summary>
        /// The package a virtual target's health check needs is its health check container image.
        /// Its container variables are added, and, when its feed contributes variables (registry,
        /// credentials), those are added under the image name as the package reference, as a
        /// deployment does for an action's container. Endpoints without a container add nothing.
        /// </summary>
        async Task ContributeTargetPackages(Endpoint endpoint, VariableCollection variables, IOctopusQueryExecutor queryExecutor,
            IPackageFeedFactory packageFeedFactory, CancellationToken cancellationToken)
        {
            // A false return and a null container both mean the endpoint has no health check
            // container, so nothing is added.
            if (!endpointService.TryGetHealthCheckContainer(endpoint, out var container) || container is null)
                return;

            // Container variables keep their own sensitivity flag when copied into the collection.
            foreach (var variable in container.ContributeVariables())
                variables.Add(variable.Name, variable.Value, variable.IsSensitive);

            // Container variables stay added even without an image or feed; only the
            // feed-contributed variables need both.
            if (string.IsNullOrWhiteSpace(container.Image) || container.FeedIdOrName is null)
                return;

            // All feeds are loaded and matched by id or name. When nothing matches, FirstOrDefault
            // gives null and the method stops.
            var feed = FeedIdOrNameFinder.Find(queryExecutor.Query<Feed>().ToList(), new[] { container.FeedIdOrName }).Feeds.FirstOrDefault();
            // Only feeds that contribute extra variables go further. For any other feed type, the
            // container variables alone are kept.
            if (feed is null || packageFeedFactory.CreatePackageFeed(feed) is not IPackageFeedWithContributedVariables feedWithVariables)
                return;

            // The tag part becomes a Docker tag version for the feed's lookup, and the name part
            // is also used as the package key below.
            var (imageName, imageTag) = DeploymentActionContainerUtil.SplitImageNameParts(container.Image);
            var additionalVariables = await feedWithVariables.AdditionalVariables(imageName, VersionFactory.CreateDockerTag(imageTag),
                taskLogStackFactory.PeekTaskLog(), cancellationToken);

            foreach (var (name, value) in additionalVariables)
                variables.Add($"{SpecialVariables.Action.Packages.PackageCollection}[{imageName}].{name}", value);
        }

        void CollectFeatureToggleVariables(VariableCollection result)
        {
            // When no toggle is enabled, the variable is still added, holding an empty string.
            // With A and C enabled and B disabled, it is A,C, in enumeration order.
            result.Add("OctopusEnabledFeatureToggles",
                string.Join(',', featureToggles.Where(ft => ft.IsEnabled).Select(ft => ft.Name)));
        }

        /// <summary>
        /// The exception handling argument is forwarded to the health check.
        /// </summary>
        public Task<IMachineHealthSummary> PerformHealthCheckWithMachinePolicyAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
        {
            return PerformHealthCheckAndSaveResult(machine, cancellationToken, exceptionHandling);
        }

        /// <summary>
        /// The health check type argument is ignored; every type runs the same check with the
        /// given exception handling.
        /// </summary>
        public Task<IMachineHealthSummary> PerformHealthCheckWithHealthCheckTypeAndSaveResult(
            Machine machine, 
            HealthCheckType healthCheckType, 
            CancellationToken cancellationToken,
            ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
        {
            return PerformHealthCheckAndSaveResult(machine, cancellationToken, exceptionHandling);
        }
    }
}
