/*
 * Maps each command and side-effect message type to the logical endpoint name that NServiceBus
 * uses as the destination when that type is sent. The one public method sets up most routes inline
 * and then calls a private helper for the data bus retention messages, all on the same routing
 * settings object. The endpoints are named by plain strings, so a misspelt name still compiles and
 * only shows up when a message of that type is sent. Routes must be in place before the endpoint
 * starts, because that is when NServiceBus reads them.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;
using Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    /// <summary>
    /// Implements ICommandRoutingConfigurator and keeps no state, so each call only adds routes to
    /// the settings object it is given.
    /// </summary>
    public class CommandRoutingConfigurator : ICommandRoutingConfigurator
    {
        /// <summary>
        /// Every route goes into the caller's RoutingSettings. Nothing is returned, so the caller
        /// has to finish building the endpoint configuration after this returns. Routing by type
        /// applies to sending; events that are published reach their subscribers by a different
        /// mechanism.
        /// </summary>
        public void ConfigureCommandRouting(RoutingSettings endpointRouteBuilder)
        {
            // Starting, resuming, cancelling and deleting process executions, along with health
            // checks and email, are handled by ExecutionsEndpoint.
            endpointRouteBuilder.RouteToEndpoint(typeof(StartExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ResumeExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CancelProcessExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(HealthCheckCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(EmailCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(DeleteProcessExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(DeleteProcessExecutionSideEffect), "ExecutionsEndpoint");
            // Task log appends and Calamari metric logging go to CoreEndpoint, so output produced
            // while a script runs on another endpoint is written on the core side.
            endpointRouteBuilder.RouteToEndpoint(typeof(AppendSingleEventToTaskLogSideEffect), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(AppendToTaskLogSideEffect), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(LogCalamariTimedOperationSideEffect), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(LogCalamariDeploymentMetricSideEffect), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ProcessScriptOutputActionsSideEffect), "CoreEndpoint");
            // Interruption creation is sent to CoreEndpoint, covering manual intervention,
            // guidance and ArgoCD application sync, as are machine variable persistence, child
            // deployments and ArgoCD sync triggers.
            endpointRouteBuilder.RouteToEndpoint(typeof(CreateManualInterventionInterruptionCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CreateGuidanceInterruptionCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CreateArgoCDApplicationSyncInterruptionCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(PersistUpdatedExecutionMachineVariablesCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CreateChildDeploymentCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CreateLinkedInterruptionForChildDeploymentCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(TriggerArgoCDSyncCommand), "CoreEndpoint");
            // StartScriptAtMostOnceSideEffect has its own endpoint, apart from
            // StartScriptSideEffect further down, so changing the route of one leaves the other
            // where it is.
            endpointRouteBuilder.RouteToEndpoint(typeof(StartScriptAtMostOnceSideEffect), "AtMostOnceExecutionsEndpoint");
            // Both SSH side effects, script and package installation, share
            // LongRunningNetworkBoundAtMostOnceEndpoint and no other types in this method use it.
            endpointRouteBuilder.RouteToEndpoint(typeof(StartSshScriptSideEffect), "LongRunningNetworkBoundAtMostOnceEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(StartSshPackageInstallationScriptSideEffect), "LongRunningNetworkBoundAtMostOnceEndpoint");
            // This is the largest group and it all goes to LowDbUsageExecutionsEndpoint: script
            // lifecycle on tentacles and Kubernetes, package retention and acquisition, worker
            // leasing and release, OIDC token requests, the Jira Service Desk publish, and the
            // offline drop steps.
            endpointRouteBuilder.RouteToEndpoint(typeof(RunPackageRetentionOnMachineSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(StartScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CheckScriptStatusSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CleanUpTentacleWorkspaceSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CollectArtifactsSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CompleteScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(StartKubernetesPackageInstallationScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(StartPackageInstallationScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(StartKubernetesScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CancelScriptSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(PublishDeploymentToJiraServiceDeskCommand), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(RunPackageRetentionSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CleanDeploymentTargetSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(LeasePackageWorkerSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(LeaseWorkerForStepSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ReleasePackageWorkerSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ReleaseWorkerForStepSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ReleasePackageLocksOnPackageWorkerSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(RequestOidcTokensSideEffect), "LowDbUsageExecutionsEndpoint");
            // Every offline drop side effect, from tool package and script files through journal
            // entries to staging and drop location cleanup, shares this one endpoint with the rest
            // of the group.
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropEnsureToolPackageHasBeenDroppedSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropWriteScriptFileSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropWriteCommandFilesSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropWriteJournalEntrySideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(AcquirePackageSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(DownloadDependenciesToOctopusCacheSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropCollectArtifactSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropDeleteStagingDirectorySideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ReleasePackageLockSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropRemoveJournalEntriesSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropDeleteDropLocationSideEffect), "LowDbUsageExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(OfflineDropGetAllJournalEntriesSideEffect), "LowDbUsageExecutionsEndpoint");
            // StartExecutionCommand, ResumeExecutionCommand and CancelProcessExecutionCommand
            // appear again here with the same ExecutionsEndpoint destination they were given
            // above. Changing where one of them goes means editing both of its lines.
            endpointRouteBuilder.RouteToEndpoint(typeof(StartExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(ResumeExecutionCommand), "ExecutionsEndpoint");
            // Task cancellation checks and task state updates go to CoreEndpoint, not to the
            // executions endpoint that cancels the process execution.
            endpointRouteBuilder.RouteToEndpoint(typeof(EnsureTaskIsCancelledCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CancelProcessExecutionCommand), "ExecutionsEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(UpdateTaskStateCommand), "CoreEndpoint");
            // Each of the three deleted-space cleanup commands (start, clean up, cancel) is sent
            // to CoreEndpoint.
            endpointRouteBuilder.RouteToEndpoint(typeof(StartDeletedSpaceCleanupCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CleanUpDeletedSpaceCommand), "CoreEndpoint");
            endpointRouteBuilder.RouteToEndpoint(typeof(CancelDeletedSpaceCleanupCommand), "CoreEndpoint");

            // The data bus retention routes are added last, to the same settings object that the
            // routes above were added to.
            ConfigureDataBusRetentionSagaCommandRouting(endpointRouteBuilder);
        }

        /// <summary>
        /// Routes the four data bus retention commands to two endpoints: initiation and the timeout
        /// check go to one, and the batch deletions go to another.
        /// </summary>
        void ConfigureDataBusRetentionSagaCommandRouting(RoutingSettings routingSettings)
        {
            routingSettings.RouteToEndpoint(typeof(InitiateDataBusRetentionCommand), "CoreEndpoint");
            routingSettings.RouteToEndpoint(typeof(CheckDataBusRetentionTimeoutCommand), "CoreEndpoint");
            // Batch deletion has one command per storage backend, the file system and Azure Files,
            // and both go to MessageBusEndpoint. The commands that start and time out retention
            // stay on CoreEndpoint.
            routingSettings.RouteToEndpoint(typeof(DeleteNextBatchFromFileSystemCommand), "MessageBusEndpoint");
            routingSettings.RouteToEndpoint(typeof(DeleteNextBatchFromAzureFilesCommand), "MessageBusEndpoint");
        }
    }
}
