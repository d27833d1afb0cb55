/*
 * Registers with Autofac the services that plan, dispatch, validate and complete deployments and
 * runbook runs. It first brings in a nested core module. It then scans the Octopus type list for
 * action definitions and action handlers, and wraps each handler from this assembly in a closed
 * generic definition adapter. The remaining services are then registered one at a time.
 * Registrations with no lifetime call get Autofac's default of a new instance per resolution.
 * IStepInjector and ICustomClaimGenerator each get two implementations, so an IEnumerable of
 * either returns both in registration order, while a single resolution returns the last one
 * registered.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Modules;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Feeds;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.V1InV2Services;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using Octopus.Core.Authentication;
using CalvaDor.Orchestration.ServerTasks.Deploy.Configuration;
using CalvaDor.Orchestration.ServerTasks.Deploy.Feeds;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using CalvaDor.Orchestration.ServerTasks.Deploy.Validators;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;
using Octopus.Core.Resources.Deployments;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.Features.Runbooks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Core.ExecutionsV2.Starting;
using Octopus.Core.ExecutionsV2.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// Autofac module. Registering it on a ContainerBuilder makes Autofac run Load, which adds these
/// registrations to that builder.
/// </summary>
public class DeploymentModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Autofac's base Module.Load registers nothing, so this call adds no services of its own.
        base.Load(builder);

        // The nested module's registrations join this builder, so a service that is not listed
        // below may be registered there; check it before adding a duplicate.
        builder.RegisterModule<DeploymentCoreModule>();

        // Each scanned definition is exposed both as its own class and as
        // IDeploymentActionDefinition. StepPackageDeploymentActionDefinitionAdapter is left out of
        // the scan so that this block does not register it.
        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IDeploymentActionDefinition>() && t != typeof(StepPackageDeploymentActionDefinitionAdapter)).ToArray())
            .AsSelf()
            .As<IDeploymentActionDefinition>()
            .InstancePerRootLifetimeScope();

        // Each handler is registered under its own type and as IActionHandler. The three
        // step-package handlers are excluded, as is any type whose namespace starts with
        // "Octopus.Migrator". Because the test is `?.StartsWith(...) != true`, a type in the
        // global namespace (null Namespace) is still included.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IActionHandler>() && t != typeof(StepPackageStepActionHandler) && t != typeof(StepPackageDeploymentTargetHealthCheckActionHandler)
                                                                                  && t != typeof(StepPackageDeploymentTargetDiscoveryActionHandler) && t.Namespace?.StartsWith("Octopus.Migrator") != true).ToArray())
            .AsSelf()
            .As<IActionHandler>()
            .InstancePerLifetimeScopeOnly();

        //Get the adapters for the IActionHandlers
        foreach (var actionDefinitionType in AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                     .Where(t => t.Assembly == ThisAssembly && !t.IsAbstract && typeof(IActionHandler).IsAssignableFrom(t))
                     .Where(t => t != typeof(StepPackageStepActionHandler)
                                 && t != typeof(StepPackageDeploymentTargetHealthCheckActionHandler)
                                 && t != typeof(StepPackageDeploymentTargetDiscoveryActionHandler)))
        {
            // Closes the open adapter over each handler type: a handler H becomes
            // DeploymentActionDefinitionAdapter<H>, registered as one more
            // IDeploymentActionDefinition beside the scanned ones. Only handlers in ThisAssembly,
            // the assembly of this module's type, get an adapter; handlers from other assemblies
            // found by the earlier scan get none. MakeGenericType throws if a handler breaks the
            // adapter's type-parameter constraints, which fails the whole load.
            builder
                .RegisterType(typeof(DeploymentActionDefinitionAdapter<>).MakeGenericType(actionDefinitionType))
                .As<IDeploymentActionDefinition>()
                .InstancePerDependency();
        }

        // Registered only under their concrete types, so consumers must request the class itself;
        // this does not make IServerActionHandler resolvable. If a type also matched the
        // IActionHandler scan, this later registration is the one Autofac uses when resolving it
        // by class.
        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IServerActionHandler>()).ToArray())
            .AsSelf()
            .InstancePerDependency();

        // Target action handlers follow the same pattern: concrete type only, with a new instance
        // on every resolution.
        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<ITargetActionHandler>()).ToArray())
            .AsSelf()
            .InstancePerDependency();

        // Resolved by concrete type and shared within a lifetime scope.
        builder
            .RegisterType<MachinesToDeployToFilterAndValidator>()
            .InstancePerLifetimeScope();

        // Deployments and runbook runs each have a factory and a manifest factory. All four are
        // per lifetime scope, so consumers in one scope share an instance.
        builder.RegisterType<DeploymentFactory>()
            .As<IDeploymentFactory>()
            .InstancePerLifetimeScope();

        builder.RegisterType<RunbookRunFactory>()
            .As<IRunbookRunFactory>()
            .InstancePerLifetimeScope();

        builder.RegisterType<DeploymentManifestFactory>()
            .As<IDeploymentManifestFactory>()
            .InstancePerLifetimeScope();

        builder.RegisterType<RunbookRunManifestFactory>()
            .As<IRunbookRunManifestFactory>()
            .InstancePerLifetimeScope();

        // No lifetime call, so each consumer gets its own registry instance.
        builder.RegisterType<DeploymentActionRegistry>().As<IDeploymentActionRegistry>();
        builder.RegisterType<ActionHandlerRegistry>().As<IActionHandlerRegistry>();

        // The planning services for deployments and runbook runs are both per dependency.
        builder.RegisterType<DeploymentPlanService>().As<IDeploymentPlanService>();
        builder.RegisterType<RunbookRunPlanService>().As<IRunbookRunPlanService>();

        builder.RegisterType<ExecutionPlanPersister>().As<IExecutionPlanPersister>();

        // Closed generic stores: deployments are keyed by DeploymentId and runbook runs by a plain
        // string. Each model therefore needs its own registration with matching type arguments.
        builder.RegisterType<ExecutionStore<Core.Model.Projects.Deployment, DeploymentId>>()
            .As<Core.Model.Projects.IExecutionStore<Core.Model.Projects.Deployment, DeploymentId>>();

        builder.RegisterType<ExecutionStore<Core.Model.Projects.RunbookRun, string>>()
            .As<Core.Model.Projects.IExecutionStore<Core.Model.Projects.RunbookRun, string>>();

        // Registered without As, so both are resolvable only by concrete type.
        builder.RegisterType<NonResilientExecutionPlannerFactory>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionPlanner>().InstancePerLifetimeScope();

        builder.RegisterType<PackageAcquisitionStepFactory>().As<IPackageAcquisitionStepFactory>().InstancePerLifetimeScope();

        builder.RegisterType<ApplyRetentionPoliciesService>().As<IApplyRetentionPoliciesService>();
        builder.RegisterType<RetentionPolicyLoader>().As<IRetentionPolicyLoader>();

        // The collector, planner and handler factory have no lifetime call, so each resolution
        // creates a new instance.
        builder.RegisterType<MachineVariableCollector>().As<IMachineVariableCollector>();

        builder.RegisterType<MachinePlanner>().As<IMachinePlanner>();
        builder.RegisterType<ActionHandlerFactory>().As<IActionHandlerFactory>();

        builder.RegisterType<Guidance>().As<IGuidance>().InstancePerLifetimeScope();
        builder.RegisterType<ActionRetry>().As<IActionRetry>().InstancePerLifetimeScope();

        // Uses InstancePerLifetimeScopeOnly, the same lifetime as the IActionHandler scan, rather
        // than the InstancePerLifetimeScope used by most registrations here.
        builder.RegisterType<ExpandVariableService>().As<IExpandVariableService>().InstancePerLifetimeScopeOnly();

        // The new dispatcher answers IActionDispatcher and the old one answers
        // IFallbackActionDispatcher. Because the interfaces differ, both stay resolvable and
        // neither replaces the other.
        builder.RegisterType<NewActionDispatcher>().As<IActionDispatcher>().InstancePerLifetimeScope();
        // Resolved by concrete type and scoped like the dispatcher.
        builder.RegisterType<NewActionDispatcherDispatchAction>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ServiceBasedActionHandlerContextAndServiceMessagesPublisher>().As<IActionHandlerContextAndServiceMessagesPublisher>().InstancePerLifetimeScope();
        builder.RegisterType<FileNamerFactory>().As<IFileNamerFactory>().InstancePerLifetimeScope();
        builder.RegisterType<OldActionDispatcher>().As<IFallbackActionDispatcher>().InstancePerLifetimeScope();

        builder.RegisterType<ValidatingSpaceAccountRetriever>().As<IValidatingSpaceAccountRetriever>().InstancePerLifetimeScope();
        builder.RegisterType<HealthCheckSpaceAccountContributor>().As<IHealthCheckAccountContributor>().InstancePerLifetimeScope();
        // These read models have no lifetime call, so each is created fresh per resolution.
        builder.RegisterType<DocumentStoreBasedAccountsReadModel>().As<IAccountsReadModel>();
        builder.RegisterType<DocumentStoreBasedResolvedGitCredentialReadModel>().As<IResolvedGitCredentialsReadModel>();
        builder.RegisterType<DocumentStoreBasedExecutionsDeploymentTargetsReadModel>().As<IDeploymentTargetsReadModel>();
        builder.RegisterType<DocumentStoreBasedConfigurationReadModel>().As<IConfigurationReadModel>();

        // No As, so it is resolvable only as LicenseCheckerFacade.
        builder.RegisterType<LicenseCheckerFacade>().InstancePerLifetimeScope();

        builder.RegisterType<PackageLockReleaser>().As<IPackageLockReleaser>();
        builder.RegisterType<DeploymentWorkItemCalculator>().As<IDeploymentWorkItemCalculator>().InstancePerLifetimeScope();

        builder.RegisterType<ProxyPasswordMaskValuesProvider>().As<IProxyPasswordMaskValuesProvider>();

        builder.RegisterType<ScriptFileResolver>().As<IScriptFileResolver>().InstancePerLifetimeScope();

        // The registry is resolved by concrete type. Further loaders are added as more
        // IActionCustomPropertiesLoader registrations, and an IEnumerable of that interface
        // returns every one of them.
        builder.RegisterType<ActionCustomPropertiesLoaderRegistry>().InstancePerLifetimeScope();
        builder.RegisterType<ArgoCDActionCustomPropertiesLoader>().As<IActionCustomPropertiesLoader>().InstancePerLifetimeScope();

        // The injector registry and both ArgoCD injectors share one instance per lifetime scope.
        builder.RegisterType<StepInjectorRegistry>().As<IStepInjectorRegistry>().InstancePerLifetimeScope();
        builder.RegisterType<ArgoCDUpdateApplicationManifestsStepInjector>().As<IStepInjector>().InstancePerLifetimeScope();
        // Second IStepInjector registration: a single resolution returns this image-tag injector,
        // while IEnumerable returns the manifests injector first and this one second.
        builder.RegisterType<ArgoCDUpdateApplicationImageTagsStepInjector>().As<IStepInjector>().InstancePerLifetimeScope();

        // The machine filters are resolved by concrete type with a new instance each time, so no
        // filter state carries over between uses.
        builder.RegisterType<MachineRolesApplicableToDeploymentMachineFilter>().AsSelf().InstancePerDependency();
        builder.RegisterType<MachineEligibleForReleaseMachineFilter>().AsSelf().InstancePerDependency();
        builder.RegisterType<MachineApplicableToTenantMachineFilter>().AsSelf().InstancePerDependency();

        // Concrete type only, with the default per-dependency lifetime.
        builder.RegisterType<StepOnlyRunsOnNewPipeline>().AsSelf();

        builder.RegisterType<RunbookCanExecuteInEnvironmentValidator>().As<IValidateRunbookCanExecuteInEnvironment>();
        builder.RegisterType<FrozenDeploymentEnvironmentValidator>().As<IFrozenDeploymentEnvironmentValidator>();
        // Unlike the per-dependency validators around it, this one is shared within a lifetime
        // scope.
        builder.RegisterType<Core.Features.Projects.Releases.ShouldIgnoreDeploymentFreezes>().As<IShouldIgnoreDeploymentFreezes>().InstancePerLifetimeScope();
        builder.RegisterType<CertificatesApplyToTenantValidator>().As<ICertificatesApplyToTenantValidator>();
        builder.RegisterType<TenantScopingValidator>().As<ITenantScopingValidator>();

        builder.RegisterType<NonResilientExecutionsAccountContributor>().As<IExecutionsAccountContributor>().InstancePerLifetimeScope();
        builder.RegisterType<OidcTokenContributor>().As<IOidcTokenContributor>().InstancePerLifetimeScope();
        builder.RegisterType<OidcTokenRequester>().As<IOidcTokenRequester>().InstancePerLifetimeScope();
        builder.RegisterType<OidcCustomClaimFormatter>().As<ICustomClaimGenerator>().InstancePerLifetimeScope();

        // Second ICustomClaimGenerator registration: IEnumerable consumers get
        // OidcCustomClaimFormatter and then this generator, while a single resolution gets this
        // one.
        builder.RegisterType<NamespacedClaimGenerator>().As<ICustomClaimGenerator>().InstancePerLifetimeScope();

        builder.RegisterType<ExecutionOpenIdConnectContextResolver>().As<IExecutionOpenIdConnectContextResolver>().InstancePerLifetimeScope();

        // Default lifetime, so every consumer gets a new creator.
        builder.RegisterType<DeploymentCreator>().As<IDeploymentCreator>();

        // The child-deployment services are scoped, so the checker, the creator and the
        // linked-interruption service each keep one instance per lifetime scope.
        builder.RegisterType<ShouldWeDeployChecker>().As<IShouldWeDeployChecker>().InstancePerLifetimeScope();
        builder.RegisterType<CreateAChildDeploymentService>().As<ICreateAChildDeploymentService>().InstancePerLifetimeScope();
        builder.RegisterType<LinkedInterruptionForChildDeploymentService>().As<ILinkedInterruptionForChildDeploymentService>().InstancePerLifetimeScope();

        // The target-discovery factories and the injector are all per lifetime scope.
        builder.RegisterType<TargetDiscoveryActionHandlerFactory>().As<ITargetDiscoveryActionHandlerFactory>().InstancePerLifetimeScope();
        builder.RegisterType<FROZEN_TargetDiscoveryScopeFactory>().As<IFROZEN_TargetDiscoveryScopeFactory>().InstancePerLifetimeScope();
        builder.RegisterType<TargetDiscoveryAuthenticationDetailsFactory>().As<ITargetDiscoveryAuthenticationDetailsFactory>().InstancePerLifetimeScope();
        builder.RegisterType<TargetDiscoveryStepFactory>().As<ITargetDiscoveryStepFactory>().InstancePerLifetimeScope();
        builder.RegisterType<TargetDiscoveryStepInjector>().As<ITargetDiscoveryStepInjector>().InstancePerLifetimeScope();

        // A single registration is exposed two ways. With the default per-dependency lifetime,
        // resolving by class and by interface gives two separate instances.
        builder.RegisterType<RunbookRunCreator>().AsSelf().As<IRunbookRunCreator>();

        builder.RegisterType<ActionContainerDetailsService>().As<IActionContainerDetailsService>().InstancePerLifetimeScope();

        // Resolved by concrete type and shared within a lifetime scope.
        builder.RegisterType<AwsElasticContainerRegistryCredentials>().AsSelf().InstancePerLifetimeScope();

        builder.RegisterType<DocumentStoreBasedFeedReadModel>().As<IFeedReadModel>().InstancePerLifetimeScope();

        // Adds StepPackagesModule's registrations to this builder.
        builder.RegisterModule<StepPackagesModule>();

        // There are two target finders, a general one and an executions one, and they are
        // registered under different interfaces, so both stay resolvable.
        builder.RegisterType<DeploymentTargetFinder>().As<IDeploymentTargetFinder>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionsDeploymentTargetFinder>().As<IExecutionsDeploymentTargetFinder>().InstancePerLifetimeScope();
        builder.RegisterType<ExecutionTaskControllerService>().As<IExecutionTaskControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<NonResilientExecutionTaskControllerServiceFactory>().As<IExecutionTaskControllerServiceFactory>().InstancePerLifetimeScope();
        builder.RegisterType<NonResilientCreateInterruptionExecutionFactory>().As<IInterruptionCreationExecutionFactory>().InstancePerLifetimeScope();
        builder.RegisterType<NonResilientWaitForInterruptionExecutionFactory>().As<IWaitForInterruptionExecutionFactory>().InstancePerLifetimeScope();
        builder.RegisterType<NonResilientVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory>().As<IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory>().InstancePerLifetimeScope();
        builder.RegisterType<ServiceBasedServerActionHandlerExecutionsFactory>().As<IServerActionHandlerExecutionsFactory>().InstancePerLifetimeScope();
        // HealthChecker and the update-machines execution are resolvable only by concrete type and
        // are per lifetime scope.
        builder.RegisterType<HealthChecker>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ServiceBasedUpdateMachinesInDeploymentExecution>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<EmailSendingService>().As<IEmailSendingService>().InstancePerLifetimeScope();

        // Concrete type only, shared within a lifetime scope.
        builder.RegisterType<VariableSetPersister>().AsSelf().InstancePerLifetimeScope();
        // Both completers expose their class and their interface from one per-dependency
        // registration, so each resolution creates a new instance.
        builder.RegisterType<DeploymentCompleter>().AsSelf().As<IDeploymentCompleter>();
        builder.RegisterType<RunbookCompleter>().AsSelf().As<IRunbookCompleter>();
        // No As and no lifetime: resolvable only as ExecutionStartOrResumeEventRaiser, with a new
        // instance each time.
        builder.RegisterType<ExecutionStartOrResumeEventRaiser>();

        // The guidance, guidance-wait, ArgoCD-sync and pull-request-completion interruption
        // services are concrete-only and shared within a lifetime scope.
        builder.RegisterType<InterruptionCreationForGuidanceService>().InstancePerLifetimeScope();
        builder.RegisterType<WaitForGuidanceInterruptionService>().InstancePerLifetimeScope();
        builder.RegisterType<InterruptionCreationForArgoCDApplicationSyncService>().InstancePerLifetimeScope();
        builder.RegisterType<InterruptionCreationForPullRequestCompletionService>().InstancePerLifetimeScope();
    }
}
