/*
 * Wires the scheduled-jobs feature into Autofac and exposes the logs of four system jobs by name.
 * ScheduledJobsModule registers the core scheduled-jobs module first. It then maps the
 * auto-deployment, notification, health-check, expiry, license-warning and query types to their
 * interfaces. SystemTaskLogsRetriever checks view permission and maps a case-insensitive task name
 * to one job's correlation id. It then reads that job's log tree from the server log lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Core.Features.ScheduledJobs;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Modules;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;
using CalvaDor.ScheduledJobs.Jobs;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments;
using CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;
using CalvaDor.ScheduledJobs.Jobs.HealthCheck;
using CalvaDor.ScheduledJobs.Jobs.ImportExport;
using CalvaDor.ScheduledJobs.Jobs.LimitWarning;
using CalvaDor.ScheduledJobs.Jobs.Subscriptions;
using ScheduledJobsCoreModule = Octopus.Core.Features.ScheduledJobs.ScheduledJobsCoreModule;
using SqlServerCapabilitiesQuery = Octopus.Core.Infrastructure.SqlMaintenance.SqlServerCapabilitiesQuery;

namespace CalvaDor.ScheduledJobs
{
    public class ScheduledJobsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Registered first. For any service this module also registers below, Autofac resolves
            // the later registration when a single instance is requested.
            builder.RegisterModule<ScheduledJobsCoreModule>();

            builder.RegisterType<AutoDeploymentCreator>().As<IAutoDeploymentCreator>();

            builder.RegisterType<AutoDeployMachineFinder>().As<IAutoDeployMachineFinder>();
            builder.RegisterType<GetEventsBetweenAutoIdsQuery>().As<IGetEventsBetweenAutoIdsQuery>();

            builder.RegisterType<NotificationCreator>().As<INotificationCreator>();

            builder.RegisterType<HealthCheckTaskCleaner>().As<IHealthCheckTaskCleaner>();
            // Most registrations here keep Autofac's default of a new instance per resolve; this
            // one uses InstancePerLifetimeScopeOnly instead.
            builder.RegisterType<HealthCheckCleanupResultFinder>()
                .As<IHealthCheckCleanupResultFinder>().InstancePerLifetimeScopeOnly();

            builder.RegisterType<ExportImportTaskCleaner>().As<IExportImportTaskCleaner>();

            builder.RegisterType<GetLastQueuedTimesForMachinePolicyHealthChecksQuery>().As<IGetLastQueuedTimesForMachinePolicyHealthChecksQuery>();

            builder.RegisterType<GetLastQueuedTimesForCloudTargetHealthChecksQuery>().As<IGetLastQueuedTimesForCloudTargetHealthChecksQuery>();

            builder.RegisterType<RunningCalvaDorSoftwareDetailsForUpgradeChecking>().As<IRunningCalvaDorSoftwareDetailsForUpgradeChecking>();

            builder.RegisterType<SqlServerCapabilitiesQuery>().As<ISqlServerCapabilitiesQuery>();
            builder.RegisterType<SqlMaintenanceQueries>().As<ISqlMaintenanceQueries>();

            builder.RegisterType<AutoDeployQueueItemBuilder>().As<IAutoDeployQueueItemBuilder>();
            builder.RegisterType<AutoDeployMachineFilterFactory>().As<IAutoDeployMachineFilterFactory>();

            builder.RegisterType<AutoDeployTriggerFilter>().As<IAutoDeployTriggerFilter>();

            // Exposed only as IProcessEvents, not as its own type.
            builder.RegisterType<AutoDeployTriggerProcessor>().As<IProcessEvents>();

            builder.RegisterType<ReleaseSelector>().As<IReleaseSelector>();

            builder.RegisterType<WebhookNotificationProcessor>().As<IWebhookNotificationProcessor>();

            builder.RegisterType<EmailNotificationProcessor>().As<IEmailNotificationProcessor>();

            // AsSelf registrations like this one and the expiry and limit event raisers below
            // resolve by concrete type only.
            builder.RegisterType<NotificationEventsFilter>().AsSelf();


            builder.RegisterType<SubscriptionsProcessor>().As<IProcessSubscriptions>();

            builder.RegisterType<SystemTaskLogsRetriever>().As<ISystemTaskLogsRetriever>();

            builder.RegisterType<AutoDeployQueueReader>().As<IAutoDeployQueueReader>();

            builder.RegisterType<CertificateExpiryEventRaiser>().AsSelf();
            builder.RegisterType<ApiKeyExpiryEventRaiser>().AsSelf();
            builder.RegisterType<LicenseKeyExpiryEventRaiser>().AsSelf();

            // One instance per lifetime scope, so all consumers within a scope share it.
            builder.RegisterType<ServerTaskRetentionConfigurationProvider>().As<IServerTaskRetentionConfigurationProvider>().InstancePerLifetimeScope();

            // Each non-abstract type from the scanner that sits in this assembly and implements
            // ILicenseUsageWarningCalculator is registered under that interface. A consumer can
            // therefore take them all as a collection.
            builder
                .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                    .Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<ILicenseUsageWarningCalculator>()).ToArray())
                .As<ILicenseUsageWarningCalculator>();
            builder.RegisterType<LicenseUsageLimitEventRaiser>().AsSelf();

            builder.RegisterType<TriggeredTargetsQueueItemsQuery>().As<ITriggeredTargetsQueueItemsQuery>();

            // The single NoOpTraceBuffer.Instance is handed out from the root scope, so every
            // ITraceBuffer resolve gets that same object.
            builder.Register(_ => NoOpTraceBuffer.Instance).As<ITraceBuffer>().InstancePerRootLifetimeScope();
        }
    }

    /// <summary>
    /// Retrieves the octopus logs for a specified scheduled job.
    /// </summary>
    public class SystemTaskLogsRetriever : ISystemTaskLogsRetriever
    {
        /// <summary>
        /// Keys are all lower case because GetLogNameFromTaskName lower-cases its input before
        /// matching. The external feed key's text is queueprocessexternalfeedtriggerstaskjob, and
        /// callers must pass that text, in any letter case.
        /// </summary>
        public const string ProcessAutoDeployments = "processautodeployments";
        public const string ProcessRecurringScheduledDeployments = "processrecurringscheduleddeployments";
        public const string ProcessSubscriptions = "processsubscriptions";
        public const string ProcessExternalFeedTriggers = "queueprocessexternalfeedtriggerstaskjob";

        private readonly IServerLogLookup storage;
        private readonly IAccessChecker<SystemTaskLogs> systemTaskLogsAccessChecker;

        public SystemTaskLogsRetriever(IServerLogLookup storage, IAccessChecker<SystemTaskLogs> systemTaskLogsAccessChecker)
        {
            this.storage = storage;
            this.systemTaskLogsAccessChecker = systemTaskLogsAccessChecker;
        }

        /// <summary>
        /// Given the name of a task, returns associated logs. 
        /// </summary>
        public IReadOnlyList<ActivityLogTreeNode> GetTaskLogs(string taskName,
            bool includeVerboseOutput,
            int maxEntriesPerNode)
        {
            var options = new ActivityLogOptions
            {
                IncludeDetails = true,
                IncludeVerbose = includeVerboseOutput,
                MaxEntriesPerNode = maxEntriesPerNode
            };

            // Runs before the name is resolved or logs are read. If the check throws, the caller
            // never reaches the lookup, even with an unknown name.
            systemTaskLogsAccessChecker.AssertCanView(new SystemTaskLogs());

            var logName = GetLogNameFromTaskName(taskName);
            return storage.GetLogs(logName, ServerTaskState.Canceled, options);
        }

        public IReadOnlyList<ActivityLogTreeNode> GetAllTaskLogs(string taskName)
        {
            // Verbose output on and int.MaxValue entries per node, so in practice the per-node
            // limit never trims the result.
            return GetTaskLogs(taskName, true, int.MaxValue);
        }

        private static CorrelationId GetLogNameFromTaskName(string taskName)
        {
            // ToLowerInvariant makes matching case-insensitive: "ProcessSubscriptions" becomes
            // "processsubscriptions" and maps to ProcessSubscriptionsJob.LogCorrelationId. A null
            // name throws NullReferenceException here.
            switch (taskName.ToLowerInvariant())
            {
                case ProcessAutoDeployments:
                    return ProcessAutoDeploymentsJob.LogCorrelationId;
                case ProcessRecurringScheduledDeployments:
                    return QueueProcessRecurringScheduledDeploymentsTasksJob.LogCorrelationId;
                case ProcessSubscriptions:
                    return ProcessSubscriptionsJob.LogCorrelationId;
                case ProcessExternalFeedTriggers:
                    return QueueProcessExternalFeedTriggersTaskJob.LogCorrelationId;
                default:
                    // Any name outside the four keys fails with NotSupportedException, carrying
                    // the name as given.
                    throw new NotSupportedException(taskName);
            }
        }
    }
}
