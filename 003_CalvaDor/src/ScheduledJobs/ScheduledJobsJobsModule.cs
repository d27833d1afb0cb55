/*
 * An Autofac module registers the collaborators used by the scheduled jobs: auto-deployment,
 * notifications and subscriptions, health-check and import/export task cleanup, SQL maintenance
 * queries, expiry and license-usage warnings, and the software details read by the upgrade check.
 * Most types are registered against one interface with Autofac's default lifetime, which gives a
 * new instance on each resolve. A few are registered with an explicit lifetime or as their own
 * concrete type. One group is found by scanning this assembly instead of being listed.
 */
using Autofac;
using Octopus.Core.Features.ScheduledJobs;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Model.Projects;
using Octopus.Core.Modules;
using Octopus.Core.Util;
using CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;
using CalvaDor.ScheduledJobs.Jobs;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments;
using CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;
using CalvaDor.ScheduledJobs.Jobs.HealthCheck;
using CalvaDor.ScheduledJobs.Jobs.ImportExport;
using CalvaDor.ScheduledJobs.Jobs.LimitWarning;
using CalvaDor.ScheduledJobs.Jobs.Subscriptions;

namespace CalvaDor.ScheduledJobs
{
    public class ScheduledJobsJobsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<AutoDeploymentCreator>().As<IAutoDeploymentCreator>();
            builder.RegisterType<AutoDeployMachineFinder>().As<IAutoDeployMachineFinder>();
            builder.RegisterType<GetEventsBetweenAutoIdsQuery>().As<IGetEventsBetweenAutoIdsQuery>();
            builder.RegisterType<NotificationCreator>().As<INotificationCreator>();
            builder.RegisterType<HealthCheckTaskCleaner>().As<IHealthCheckTaskCleaner>();
            // Unlike its neighbours, this finder gets the InstancePerLifetimeScopeOnly lifetime
            // instead of Autofac's default.
            builder.RegisterType<HealthCheckCleanupResultFinder>()
                .As<IHealthCheckCleanupResultFinder>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<ExportImportTaskCleaner>().As<IExportImportTaskCleaner>();
            builder.RegisterType<GetLastQueuedTimesForMachinePolicyHealthChecksQuery>()
                .As<IGetLastQueuedTimesForMachinePolicyHealthChecksQuery>();
            builder.RegisterType<GetLastQueuedTimesForCloudTargetHealthChecksQuery>()
                .As<IGetLastQueuedTimesForCloudTargetHealthChecksQuery>();
            builder.RegisterType<RunningCalvaDorSoftwareDetailsForUpgradeChecking>()
                .As<IRunningCalvaDorSoftwareDetailsForUpgradeChecking>();
            builder.RegisterType<SqlServerCapabilitiesQuery>().As<ISqlServerCapabilitiesQuery>();
            builder.RegisterType<SqlMaintenanceQueries>().As<ISqlMaintenanceQueries>();
            builder.RegisterType<AutoDeployQueueItemBuilder>().As<IAutoDeployQueueItemBuilder>();
            builder.RegisterType<AutoDeployMachineFilterFactory>().As<IAutoDeployMachineFilterFactory>();
            builder.RegisterType<AutoDeployTriggerFilter>().As<IAutoDeployTriggerFilter>();
            // Exposed only as IProcessEvents, so consumers reach it through that service, not by
            // its own type.
            builder.RegisterType<AutoDeployTriggerProcessor>().As<IProcessEvents>();
            builder.RegisterType<ReleaseSelector>().As<IReleaseSelector>();
            builder.RegisterType<WebhookNotificationProcessor>().As<IWebhookNotificationProcessor>();
            builder.RegisterType<EmailNotificationProcessor>().As<IEmailNotificationProcessor>();
            // Registered as itself, so consumers depend on the concrete NotificationEventsFilter
            // class.
            builder.RegisterType<NotificationEventsFilter>().AsSelf();
            builder.RegisterType<SubscriptionsProcessor>().As<IProcessSubscriptions>();
            builder.RegisterType<SystemTaskLogsRetriever>().As<ISystemTaskLogsRetriever>();
            builder.RegisterType<AutoDeployQueueReader>().As<IAutoDeployQueueReader>();

            // These raisers are registered as their own types, so consumers must ask for the
            // concrete classes.
            builder.RegisterType<CertificateExpiryEventRaiser>().AsSelf();
            builder.RegisterType<ApiKeyExpiryEventRaiser>().AsSelf();
            builder.RegisterType<LicenseKeyExpiryEventRaiser>().AsSelf();

            // One provider per lifetime scope: every resolve inside the same scope returns the
            // same instance.
            builder.RegisterType<ServerTaskRetentionConfigurationProvider>()
                .As<IServerTaskRetentionConfigurationProvider>()
                .InstancePerLifetimeScope();

            // Registers the types in this assembly that are assignable to
            // ILicenseUsageWarningCalculator under that interface, so a new calculator class needs
            // no line here and consumers can take all of them together as a collection.
            builder.RegisterAssemblyTypes(ThisAssembly)
                .AssignableTo<ILicenseUsageWarningCalculator>()
                .As<ILicenseUsageWarningCalculator>();
            builder.RegisterType<LicenseUsageLimitEventRaiser>().AsSelf();

            builder.RegisterType<TriggeredTargetsQueueItemsQuery>().As<ITriggeredTargetsQueueItemsQuery>();
            // The shared NoOpTraceBuffer.Instance comes from a delegate, and the root-scope
            // lifetime makes the container resolve it once for every scope.
            builder.Register(_ => NoOpTraceBuffer.Instance)
                .As<ITraceBuffer>()
                .InstancePerRootLifetimeScope();
        }
    }
}
