/*
 * Registers the deployment feature's services with an Autofac container: mappers that turn
 * deployment, runbook and templated processes into resources, and services for child deployment
 * completion and interruption events. It also registers process validators and updaters, settings
 * and schedule services, dashboard item mapping and environment filtering. A guard at the start
 * skips all registration when the module was already loaded into the same builder, so modules that
 * each include this one do not register its services twice. Registrations without a lifetime call
 * use Autofac's default of a new instance per resolve, while those marked InstancePerLifetimeScope
 * share one instance within each scope.
 */
using Autofac;
using Octopus.Core.Features.DeploymentEnvironments;
using Octopus.Core.Features.DeploymentSettings;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.Progression;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Mapping.Mappings.Projects;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Deployments
{
    public class DeploymentCoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Returns early when ModuleGuard.Add reports false, so a second Load on the same
            // builder adds nothing; duplicate registrations would make enumerable resolutions
            // return the same service more than once.
            if (!ModuleGuard.Add(builder, this))
                return;

            base.Load(builder);

            // Nested module registration, so the updated-action validators are loaded wherever
            // this module is loaded.
            builder.RegisterModule<UpdatedActionsValidatorModule>();

            builder.RegisterType<CreateDeploymentActionResourceFromDeploymentAction>()
                .As<ICreateDeploymentActionResourceFromDeploymentAction>();

            builder.RegisterType<CreateDeploymentStepResourceFromDeploymentStep>()
                .As<ICreateDeploymentStepResourceFromDeploymentStep>();

            builder.RegisterType<CreateDeploymentProcessResourceFromDeploymentProcess>()
                .As<ICreateDeploymentProcessResourceFromDeploymentProcess>();

            builder.RegisterType<CreateDeploymentProcessV2ResourceFromDeploymentProcess>()
                .As<ICreateDeploymentProcessV2ResourceFromDeploymentProcess>();

            builder.RegisterType<CreateRunbookProcessResourceFromRunbookProcess>()
                .As<ICreateRunbookProcessResourceFromRunbookProcess>();

            builder.RegisterType<CreateRunbookProcessV2ResourceFromRunbookProcess>()
                .As<ICreateRunbookProcessV2ResourceFromRunbookProcess>();

            builder.RegisterType<CreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess>()
                .As<ICreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess>();

            // One instance per lifetime scope, so every consumer resolved within the same scope
            // shares this service and any state it holds.
            builder.RegisterType<ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted.ChildDeploymentCompletedEventService>()
                .As<ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted.IChildDeploymentCompletedEventService>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted.ChildDeploymentInterruptedEventService>()
                .As<ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted.IChildDeploymentInterruptedEventService>()
                .InstancePerLifetimeScope();
            
            // AsSelf makes these resolvable only by their concrete type, not through an interface.
            builder.RegisterType<UpdatedDeploymentProcessValidator>().AsSelf();
            builder.RegisterType<UpdatedRunbookProcessValidator>().AsSelf();

            builder.RegisterType<ProcessAutoHealer>().AsSelf();
            builder.RegisterType<ProcessTemplateStepValidator>().AsSelf();

            builder.RegisterType<DeploymentSettingsUpdater>().As<IDeploymentSettingsUpdater>();
            builder.RegisterType<ScheduleValidator>()
                .As<IScheduleValidator>();

            // With neither As nor AsSelf, Autofac exposes it as its own concrete type; unlike its
            // neighbours it is shared per lifetime scope.
            builder.RegisterType<DeploymentTargetValidator>().InstancePerLifetimeScope();
            builder.RegisterType<ProcessStepConverter>().AsSelf();

            builder.RegisterType<DeploymentProcessUpdater>().AsSelf();
            builder.RegisterType<RunbookProcessUpdater>().AsSelf();
            builder.RegisterType<DeploymentProcessUpdaterAndValidator>().AsSelf();
            // Registered twice so the same type resolves both by concrete class and through
            // IRunbookProcessUpdaterAndValidator; each resolve yields its own instance.
            builder.RegisterType<RunbookProcessUpdaterAndValidator>().AsSelf();
            builder.RegisterType<RunbookProcessUpdaterAndValidator>().As<IRunbookProcessUpdaterAndValidator>();

            builder.RegisterType<SnapshotSnapshotter>().AsSelf();

            builder.RegisterType<RunbooksDashboardItemResourceMapper>()
                .As<IRunbooksDashboardItemResourceMapper>()
                .InstancePerLifetimeScope();

            builder.RegisterType<RunbookRunResourceFactory>()
                .As<IRunbookRunResourceFactory>();

            builder.RegisterType<DeploymentEnvironmentsFilter>().As<IDeploymentEnvironmentsFilter>();
        }
    }
}
