/*
 * Triggers ArgoCD syncs for the applications that an earlier deployment action reported as
 * updated, on each gateway it reported. The variable-based overload reads two indexed output
 * variables of the triggering action, turns the gateway strings into ids and hands both lists to
 * the collection overload. That overload walks every gateway and, inside it, every application
 * name. It resolves the gateway from the store and the application by trimmed name plus gateway
 * id, and skips a missing one with a warning. Each found pair goes to SyncApplication, which
 * records a failed remote call in a shared error list instead of throwing, so one failure does not
 * stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class ArgoCDSyncExecutor : IArgoCDSyncExecutor
    {
        readonly IArgoCDSyncRemoteFacade argoCDSyncRemoteFacade;
        readonly IArgoCDApplicationRepository applicationRepository;
        /// <summary>
        /// Used only to turn each gateway id into the full gateway record that the remote facade
        /// needs.
        /// </summary>
        readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore;

        public ArgoCDSyncExecutor(
            IArgoCDSyncRemoteFacade argoCDSyncRemoteFacade,
            IArgoCDApplicationRepository applicationRepository,
            IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore)
        {
            this.argoCDSyncRemoteFacade = argoCDSyncRemoteFacade;
            this.applicationRepository = applicationRepository;
            this.gatewayStore = gatewayStore;
        }

        public async Task TriggerSync(VariableDictionary variables, string triggeringActionName, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // ToList materializes the converted ids so the other overload can take their Count and
            // enumerate them once per run.
            var gatewayIds = variables.GetStrings(SpecialVariables.GetIndexedActionOutputVariable(
                    triggeringActionName,
                    SpecialVariables.Action.ArgoCD.Output.GatewayIds))
                .Select(id => id.ToArgoCDGatewayId())
                .ToList();

            var applicationNames = variables.GetStrings(SpecialVariables.GetIndexedActionOutputVariable(
                triggeringActionName,
                SpecialVariables.Action.ArgoCD.Output.UpdatedApplications));

            await TriggerSync(gatewayIds, applicationNames, taskLog, cancellationToken);
        }

        /// <summary>
        /// Makes one lookup and sync per gateway and name pair, so 2 gateways and 3 names give up
        /// to 6 sync calls, and a name missing on one gateway skips only that pair.
        /// </summary>
        public async Task TriggerSync(IReadOnlyCollection<ArgoCDGatewayId> gatewayIds, IReadOnlyCollection<string> applicationNames, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // If either list is empty there are no pairs, so it logs one info line and returns
            // before the count message.
            if (gatewayIds.Count == 0 || applicationNames.Count == 0)
            {
                taskLog.Info("No applications to sync");
                return;
            }

            taskLog.Info($"Triggering sync for {applicationNames.Count} application(s) across {gatewayIds.Count} gateway(s)");

            // Shared across all pairs and filled by SyncApplication, so the summary below covers
            // the whole run.
            var syncErrors = new List<string>();

            foreach (var gatewayId in gatewayIds)
            {
                // A missing gateway skips every application name for that gateway, not just one.
                var gateway = await gatewayStore.GetOrNullAsync(gatewayId, cancellationToken);

                if (gateway == null)
                {
                    taskLog.Warn($"Gateway {gatewayId.Value} not found, skipping");
                    continue;
                }

                foreach (var applicationName in applicationNames)
                {
                    // We intentionally search by name and gateway ID rather than ArgoCDApplicationId.
                    // The id is cached in the Octopus tentacle, and could drift from the server's record if:
                    // - The application is deleted and recreated with the same name (same gateway)
                    // - The gateway is deleted and recreated with applications of the same name
                    // Using name + gateway ID ensures we always sync the application that currently exists.
                    var application = await applicationRepository.GetByNameAndGatewayId(applicationName.Trim(), gatewayId, cancellationToken);

                    if (application == null)
                    {
                        taskLog.Warn($"Application '{applicationName}' not found for gateway {gatewayId.Value}, skipping");
                        continue;
                    }

                    await SyncApplication(gateway, application, taskLog, syncErrors, cancellationToken);
                }
            }

            // Failures are only reported as warnings here, and the method does not throw for them.
            if (syncErrors.Count > 0)
            {
                taskLog.Warn($"Sync completed with {syncErrors.Count} error(s):");
                foreach (var error in syncErrors)
                {
                    taskLog.Warn($"  - {error}");
                }
            }
        }

        /// <summary>
        /// Sends the application's name, project and namespace through the facade, then logs
        /// success or records one error.
        /// </summary>
        async Task SyncApplication(
            ArgoCDGateway gateway,
            ArgoCDApplication application,
            ITaskLog taskLog,
            List<string> syncErrors,
            CancellationToken cancellationToken)
        {
            try
            {
                taskLog.Info($"Triggering sync for application '{application.Name}' via gateway '{gateway.Name}'");

                var response = await argoCDSyncRemoteFacade.SyncApplication(
                    gateway,
                    application.Name,
                    application.ProjectName.Value,
                    application.KubernetesNamespace.Value,
                    cancellationToken);

                // A reported request error is a failure without an exception, and returning skips
                // the success message.
                if (response.RequestError is not null)
                {
                    var error = $"Sync triggering failed for '{application.Name}': {response.RequestError.Message}";
                    taskLog.Error(error);
                    syncErrors.Add(error);
                    return;
                }

                taskLog.Info($"Sync triggered successfully for application '{application.Name}'");
            }
            catch (StreamConnectionNotFoundException)
            {
                // A missing stream connection means the gateway has no live link to the server, so
                // the message points at the gateway rather than the application.
                var error = $"Failed to sync application '{application.Name}' as the gateway '{gateway.Name}'. Please verify the gateway is running and up to date.";
                taskLog.Error(error);
                syncErrors.Add(error);
            }
            catch (Exception ex)
            {
                // Any other exception from the call is logged and recorded, so TriggerSync moves
                // on to the next application.
                var error = $"Failed to sync application '{application.Name}': {ex.Message}";
                taskLog.Error(error);
                syncErrors.Add(error);
            }
        }
    }
}
