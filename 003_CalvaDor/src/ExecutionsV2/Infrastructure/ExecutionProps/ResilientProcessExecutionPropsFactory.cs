/*
 * Assembles the ProcessExecutionProps bundle that drives a process execution on the V2 resilient
 * pipeline. The constructor stores the injected services and wraps the deployment targets read
 * model once, so every Create call on one factory instance shares that wrapper. Create first calls
 * CreateResilientExecutionProps. That method reads available packages and deployment tools
 * immediately, and puts feeds, worker pools, deprecation settings and proxy settings behind lazy
 * values. Create then builds the step props factory, the resilient planner factory and the Seams
 * of strategies, and packs them with read models and feature toggles into the result. Strategy
 * objects built with new are fresh on each Create call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NodaTime;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Services;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Feeds;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using static CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionPlanner;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Shared.Configuration;
using Serilog;
using ITaskContext = Octopus.Core.Tasks.ITaskContext;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    /// <summary>
    /// Its public operation is Create, which can be called repeatedly because each call builds a
    /// new ProcessExecutionProps from the dependencies stored here.
    /// </summary>
    public class ResilientProcessExecutionPropsFactory : IResilientProcessExecutionPropsFactory
    {
        readonly ITaskContext taskContext;
        readonly ILogger logger;
        readonly IAvailablePackageRepository availablePackageRepository;
        readonly IAvailableDeploymentToolsRepository availableDeploymentToolsRepository;
        readonly IFeedDtoRepository feedDtoRepository;
        /// <summary>
        /// Typed as a read-only store even though the constructor receives a writable
        /// IDocumentStore. In the shown code it is only queried, inside the worker pool lazy value
        /// of CreateResilientExecutionProps.
        /// </summary>
        readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IProxyConfiguration proxyConfiguration;
        readonly IEnumerable<Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler> actionHandlers;
        readonly IClock clock;
        readonly ExecutionFeatureToggles executionFeatureToggles;
        /// <summary>
        /// Factory here is the ExecutionPlanner.Factory type brought in by the static using. It is
        /// not the planner factory placed in Seams; it only reaches ServicesResolvedFromContainer.
        /// </summary>
        readonly Factory executionPlannerFactory;
        readonly IReleasePackageLocksHelperFactory releasePackageLocksHelperFactory;
        readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        readonly IAccountsReadModel accountsReadModel;
        readonly ServiceMessageConverterProvider serviceMessageConverterProvider;
        readonly IFeedReadModel feedReadModel;
        readonly IConfigurationReadModel configurationReadModel;
        readonly LicenseCheckerFacade licenseChecker;
        readonly IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider;
        readonly IDeploymentActionRegistry deploymentActionRegistry;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry;
        readonly Core.Features.ServerTasks.IActionHandlerRegistry actionHandlerRegistry;
        readonly Core.Features.Machines.Endpoints.IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        readonly ITargetDiscoveryStepFactory targetDiscoveryStepFactory;
        readonly ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory;
        readonly ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory;
        readonly IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel;
        readonly FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner;
        readonly IStepInjectorRegistry stepInjectorRegistry;
        /// <summary>
        /// Holds the CachingV2DeploymentTargetsReadModel wrapper created in the constructor, not
        /// the injected read model. The step props factory, the task controller props factory and
        /// ReadModels all receive this same wrapper.
        /// </summary>
        readonly IDeploymentTargetsReadModel deploymentTargetsReadModel;
        /// <summary>
        /// Passed into ResilientExecutionPlannerFactory in Create, alongside the registries and the
        /// target discovery step factory.
        /// </summary>
        readonly IMachinePlanner v1MachinePlanner;
        readonly IExecutionTaskControllerService v1ExecutionTaskControllerService;
        readonly IHealthCheckCore healthCheckCore;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider;

        /// <summary>
        /// Only assigns fields and calls no service, so nothing is read from repositories or stores
        /// until Create runs. The deployment targets read model is the one argument that is wrapped
        /// rather than stored as given.
        /// </summary>
        public ResilientProcessExecutionPropsFactory(
            IAvailablePackageRepository availablePackageRepository,
            IAvailableDeploymentToolsRepository availableDeploymentToolsRepository,
            IFeedDtoRepository feedDtoRepository,
            IDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IProxyConfiguration proxyConfiguration,
            IEnumerable<Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler> actionHandlers,
            IClock clock,
            ExecutionFeatureToggles executionFeatureToggles,
            Factory executionPlannerFactory,
            IReleasePackageLocksHelperFactory releasePackageLocksHelperFactory,
            IDeprecationsConfigurationSource deprecationsConfigurationSource,
            IAccountsReadModel accountsReadModel,
            IDeploymentTargetsReadModel deploymentTargetsReadModel,
            IMachinePlanner v1MachinePlanner,
            IExecutionTaskControllerService v1ExecutionTaskControllerService,
            IHealthCheckCore healthCheckCore,
            IMachineVariableCollector machineVariableCollector,
            IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider,
            ITaskContext taskContext,
            ServiceMessageConverterProvider serviceMessageConverterProvider,
            ILogger logger,
            IFeedReadModel feedReadModel,
            IConfigurationReadModel configurationReadModel,
            LicenseCheckerFacade licenseChecker,
            IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider,
            IDeploymentActionRegistry deploymentActionRegistry,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry,
            Core.Features.ServerTasks.IActionHandlerRegistry actionHandlerRegistry,
            Core.Features.Machines.Endpoints.IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ITargetDiscoveryStepFactory targetDiscoveryStepFactory,
            ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory,
            ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory,
            IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel,
            IStepInjectorRegistry stepInjectorRegistry,
            FROZEN_NonResilientRetentionPolicyCleaner frozenRetentionPolicyCleaner)
        {
            this.taskContext = taskContext;
            this.logger = logger;
            this.availablePackageRepository = availablePackageRepository;
            this.availableDeploymentToolsRepository = availableDeploymentToolsRepository;
            this.feedDtoRepository = feedDtoRepository;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.proxyConfiguration = proxyConfiguration;
            this.actionHandlers = actionHandlers;
            this.clock = clock;
            this.executionFeatureToggles = executionFeatureToggles;
            this.executionPlannerFactory = executionPlannerFactory;
            this.releasePackageLocksHelperFactory = releasePackageLocksHelperFactory;
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.accountsReadModel = accountsReadModel;
            // The wrapping happens once per factory instance, so the wrapper lives as long as this
            // factory. Any state it holds is shared by every ProcessExecutionProps this instance
            // creates.
            this.deploymentTargetsReadModel = new CachingV2DeploymentTargetsReadModel(deploymentTargetsReadModel);
            this.v1MachinePlanner = v1MachinePlanner;
            this.v1ExecutionTaskControllerService = v1ExecutionTaskControllerService;
            this.healthCheckCore = healthCheckCore;
            this.machineVariableCollector = machineVariableCollector;
            this.actionCommandServiceMessageOrchestratorProvider = actionCommandServiceMessageOrchestratorProvider;
            this.serviceMessageConverterProvider = serviceMessageConverterProvider;
            this.feedReadModel = feedReadModel;
            this.configurationReadModel = configurationReadModel;
            this.licenseChecker = licenseChecker;
            this.unresponsiveExecutionTimeoutProvider = unresponsiveExecutionTimeoutProvider;
            this.deploymentActionRegistry = deploymentActionRegistry;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.stepPackageActionHandlerRegistry = stepPackageActionHandlerRegistry;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.targetDiscoveryStepFactory = targetDiscoveryStepFactory;
            this.targetDiscoveryAuthenticationDetailsFactory = targetDiscoveryAuthenticationDetailsFactory;
            this.discoveryActionHandlerFactory = discoveryActionHandlerFactory;
            this.resolvedGitCredentialsReadModel = resolvedGitCredentialsReadModel;
            this.frozenRetentionPolicyCleaner = frozenRetentionPolicyCleaner;
            this.stepInjectorRegistry = stepInjectorRegistry;
        }

        public ProcessExecutionProps Create()
        {
            // Called first, so the package and deployment tools repository reads happen at the
            // start of every Create call, before any strategy object is built.
            var resilientExecutionProps = CreateResilientExecutionProps();
            // Step-level props factory. It gets the wrapped targets read model plus new delay,
            // sequential slot processor and event-based package acquisition instances. The package
            // acquisition controller is built with the same unit-of-work executor that is also
            // passed to this factory directly.
            var resilientStepPropsFactory = new ResilientStepExecutionPropsFactory(
                deploymentTargetsReadModel,
                feedReadModel,
                accountsReadModel,
                healthCheckCore,
                machineVariableCollector,
                resolvedGitCredentialsReadModel,
                new ResilientDelayExecutionFactory(),
                new SequentialSlotProcessorFactory(),
                unitOfWorkExecutor,
                stepPackageActionHandlerRegistry,
                deploymentTargetTypeRegistry,
                targetDiscoveryAuthenticationDetailsFactory,
                discoveryActionHandlerFactory,
                new EventBasedPackageAcquisitionController(unitOfWorkExecutor),
                releasePackageLocksHelperFactory,
                configurationReadModel,
                frozenRetentionPolicyCleaner);

            // This local shadows the executionPlannerFactory field. Seams receives this resilient
            // planner factory, built with the resilient cloud target discovery toggle as read from
            // executionFeatureToggles at this moment. The field instead flows into
            // ServicesResolvedFromContainer.
            var executionPlannerFactory = new ResilientExecutionPlannerFactory(
                executionFeatureToggles.ResilientCloudTargetDiscoveryFeatureToggle,
                v1MachinePlanner,
                configurationReadModel,
                actionHandlerRegistry,
                deploymentTargetTypeRegistry,
                targetDiscoveryStepFactory,
                stepInjectorRegistry);

            // Seams collects the strategy objects for the V2Resilient pipeline. The cancellation
            // entry is a delegate rather than an instance, so a new cancellation object is made
            // each time it is invoked with a cancelling flag and a token.
            var sharedSeams = new Seams(
                ExecutionPipeline.V2Resilient,
                (isCancelling, operationCancellationToken) => CreateExecutionCancellation(isCancelling, operationCancellationToken),
                new ResilientExecutionUpdatingStrategy(),
                executionPlannerFactory,
                new ResilientExecutionTaskControllerServicePropsFactory(deploymentTargetsReadModel, licenseChecker),
                resilientStepPropsFactory,
                new ResilientExecutionTaskControllerServiceFactory(),
                new ResilientProcessExecutionPauserFactory(),
                new ResilientExecutionPlanPersistenceStrategy(),
                new ResilientExecutionCompletionStrategy(),
                new EventBasedWorkerLeasesProvider(),
                new EventBasedReleasePackageLocksOnWorkerStrategy(),
                new EventBasedDischargePackageWorkerStrategy());

            // ReadModels gets the same wrapper instance as the step and task controller props
            // factories, so all of them read targets through one object.
            var readModels = new ReadModels(deploymentTargetsReadModel);

            // OctopusInstanceEnvironment and ActionResumptionExecutionFactory are new on each
            // call. taskContext and executionFeatureToggles are the injected instances, passed on
            // unchanged.
            return new ProcessExecutionProps(
                new OctopusInstanceEnvironment(clock, logger),
                taskContext,
                sharedSeams,
                readModels,
                executionFeatureToggles,
                resilientExecutionProps,
                new ActionResumptionExecutionFactory(deploymentActionRegistry));
        }

        /// <summary>
        /// Static because it uses only its arguments. The Seams lambda forwards both arguments to
        /// it unchanged, so the flag and token given to the delegate are the ones
        /// ResilientExecutionCancellation receives.
        /// </summary>
        static IExecutionCancellation CreateExecutionCancellation(bool isCancelling, CancellationToken operationCancellationToken)
        {
            return new ResilientExecutionCancellation(isCancelling, operationCancellationToken);
        }

        ResilientProcessExecutionProps CreateResilientExecutionProps()
        {
            // The using declaration disposes the activity when the method returns. The span
            // therefore covers the eager repository reads and the object construction here, not
            // later evaluation of the lazy values created below.
            using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity("CreateExecutionContext", ActivityKind.Internal);

            // These two reads run immediately on each call. The feeds, worker pools, deprecation
            // settings and proxy settings below are wrapped, so they are fetched only when
            // something asks for them.
            var availablePackages = availablePackageRepository.GetAvailablePackages();
            var availableDeploymentTools = availableDeploymentToolsRepository.GetAvailableDeploymentTools();
            // Defers the feed query and passes the caller's cancellation token through to
            // GetFeedArguments.
            var feedDtos = AsyncLazy.Create<IReadOnlyCollection<FeedDto>>(async ct =>
            {
                return await feedDtoRepository.GetFeedArguments(ct);
            });
            // Lazy<T> reads the five proxy settings on the first access to Value and returns that
            // same object afterwards. Settings changed after that point are not seen through this
            // props instance.
            var proxyConfigurator = new Lazy<ExecutionsProxyConfiguration>(() =>
                new ExecutionsProxyConfiguration(
                    proxyConfiguration.UseDefaultProxy,
                    proxyConfiguration.CustomProxyUsername,
                    proxyConfiguration.CustomProxyPassword,
                    proxyConfiguration.CustomProxyHost,
                    proxyConfiguration.CustomProxyPort)
            );
            // Built eagerly with fixed arguments, unlike the lazy values around it.
            var scriptExecutionConfiguration = new ScriptExecutionConfiguration(logger, 120, null, 120);
            // Loads every worker pool as one list through the full table cache view of the store.
            // The cancellation token given to the lazy value reaches ToListAsync.
            var worker_pools = AsyncLazy.Create<IReadOnlyList<WorkerPool>>(async ct =>
            {
                return await workerPoolDocumentStore
                    .WithFullTableCache()
                    .Query()
                    .ToListAsync(ct);
            });

            // Groups the data into three parts. Static process data holds deprecations, proxy and
            // script settings. Instance data holds packages, tools, feeds, worker pools and the
            // unresponsive timeout provider. Services resolved from the container receive the
            // ExecutionPlanner.Factory field and the injected action handlers.
            return new ResilientProcessExecutionProps(
                new ProcessStaticData(
                    AsyncLazy.Create(async ct =>
                        await deprecationsConfigurationSource.GetDeprecationsConfiguration(ct)),
                    proxyConfigurator,
                    scriptExecutionConfiguration),
                new OctopusInstanceData(availablePackages, availableDeploymentTools, feedDtos, worker_pools,
                    unresponsiveExecutionTimeoutProvider),
                new ServicesResolvedFromContainer(executionPlannerFactory, actionHandlers,
                    serviceMessageConverterProvider, actionCommandServiceMessageOrchestratorProvider)
            );
        }
    }
}
