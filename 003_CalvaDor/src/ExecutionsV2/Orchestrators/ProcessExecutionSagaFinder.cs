/*
 * Finds the process-execution saga for incoming service bus events that identify their execution
 * by server task id. Every FindBy overload passes its event to one shared lookup. That lookup
 * first queries the executions database for the process execution with that server task id. It
 * then loads the saga row whose correlation column holds that execution's id, through the
 * NServiceBus storage session. When no process execution matches, the lookup returns null without
 * reading saga storage. The injected DbContext serves every lookup this finder makes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using NServiceBus.Extensibility;
using NServiceBus.Persistence;
using NServiceBus.Sagas;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Orchestrators
{
    /// <summary>
    /// State that NServiceBus persists for each process-execution saga. ContainSagaData supplies
    /// the saga's own id and originator fields.
    /// </summary>
    public class ProcessExecutionSagaData : ContainSagaData
    {
        /// <summary>
        /// The finder below matches saga rows on the Correlation_ProcessExecutionId column, which
        /// holds this property's value under the SQL persistence naming convention.
        /// </summary>
        public string? ProcessExecutionId { get; set; }

        /// <summary>
        /// Persisted with the rest of the saga state, so the flag carries over from one handled
        /// message to the next.
        /// </summary>
        public bool CancellationHasBeenRequested { get; set; }
    }

    /// <summary>
    /// One ISagaFinder implementation per listed event type, each a FindBy overload. Each of these
    /// events is passed to the shared lookup as IHaveServerTaskId, so a new event type added here
    /// must implement that interface.
    /// </summary>
    public class ProcessExecutionSagaFinder(ExecutionsDbContext executionsDbContext)
        : ISagaFinder<ProcessExecutionSagaData, ChildDeploymentCancelledServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentCreatedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentCreationFailedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentFailedServiceBusEvent >,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentInterruptedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentSkippedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentSucceededServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ChildDeploymentTimedOutServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, LinkedInterruptionForChildDeploymentCreatedServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, ManualInterventionInterruptionCreationFailedEvent>,
          ISagaFinder<ProcessExecutionSagaData, ManualInterventionInterruptionCreationSucceededEvent>,
          ISagaFinder<ProcessExecutionSagaData, Core.Features.Interruptions.MessageContracts.ManualInterventionInterruptionSubmittedEvent>,
          ISagaFinder<ProcessExecutionSagaData, ArgoCDApplicationSyncInterruptionCreationFailedEvent>,
          ISagaFinder<ProcessExecutionSagaData, ArgoCDApplicationSyncInterruptionCreationSucceededEvent>,
          ISagaFinder<ProcessExecutionSagaData, GuidanceInterruptionCreationFailedEvent>,
          ISagaFinder<ProcessExecutionSagaData, GuidanceInterruptionCreationSucceededEvent>,
          ISagaFinder<ProcessExecutionSagaData, GuidanceInterruptionSubmittedEvent>,
          ISagaFinder<ProcessExecutionSagaData, ServerTaskCancelledServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, VariableSetPersistenceSucceededEvent>,
          ISagaFinder<ProcessExecutionSagaData, VariableSetPersistenceFailedEvent>,
          ISagaFinder<ProcessExecutionSagaData, TriggerArgoCDSyncSucceededServiceBusEvent>,
          ISagaFinder<ProcessExecutionSagaData, TriggerArgoCDSyncFailedServiceBusEvent>
    {
        // Like every overload below, this does no work of its own. It resolves the saga purely
        // from the event's server task id, and returns null when no process execution has that id.
        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentCancelledServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentCreatedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentCreationFailedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentFailedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentInterruptedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentSkippedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentSucceededServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ChildDeploymentTimedOutServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(LinkedInterruptionForChildDeploymentCreatedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ManualInterventionInterruptionCreationFailedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ManualInterventionInterruptionCreationSucceededEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        // The namespace-qualified name selects the submitted-event type from
        // Core.Features.Interruptions.MessageContracts.
        public async Task<ProcessExecutionSagaData?> FindBy(Core.Features.Interruptions.MessageContracts.ManualInterventionInterruptionSubmittedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ArgoCDApplicationSyncInterruptionCreationFailedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(ArgoCDApplicationSyncInterruptionCreationSucceededEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(GuidanceInterruptionCreationSucceededEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(GuidanceInterruptionCreationFailedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(GuidanceInterruptionSubmittedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        // Task cancellation reaches the saga through the same server-task lookup as the
        // child-deployment and interruption events.
        public async Task<ProcessExecutionSagaData?> FindBy(ServerTaskCancelledServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(VariableSetPersistenceSucceededEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(VariableSetPersistenceFailedEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        public async Task<ProcessExecutionSagaData?> FindBy(TriggerArgoCDSyncSucceededServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        // The last overload. It mirrors the succeeded case above and differs only in the event
        // type it routes.
        public async Task<ProcessExecutionSagaData?> FindBy(TriggerArgoCDSyncFailedServiceBusEvent fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            return await FindProcessExecutionSagaDataByServerTaskId(fact, storageSession, context, cancellationToken);
        }

        // Two-step lookup. The server task id is mapped to a process execution id in the
        // executions database, and that id then selects the saga row in NServiceBus storage. A
        // missing execution short-circuits to null before storage is queried.
        public async Task<ProcessExecutionSagaData?> FindProcessExecutionSagaDataByServerTaskId(IHaveServerTaskId fact, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken)
        {
            // Tags the handler's current activity, if there is one, so traces can be filtered by
            // server task id. The null-conditional skips tagging when no handler activity exists.
            HandlerActivityContext.Current?.AddTag(ActivityTags.ServerTaskId, fact.ServerTaskId.Value);
            var serverTaskId = fact.ServerTaskId;
            // The tracing activity is disposed when the method returns, so its span covers both
            // the database query and the saga load.
            using var _ = ExecutionsActivitySources.ExecutionsV2.StartActivity("FindProcessExecutionSagaDataByServerTaskId");
            // Projects only the Id column for the matching row. SingleOrDefaultAsync gives null
            // when no row matches and throws if more than one row has this server task id.
            var processExecutionId = await executionsDbContext.ProcessExecutions
                .Where(pe => pe.ServerTaskId == serverTaskId)
                .Select(pe => pe.Id)
                .SingleOrDefaultAsync(cancellationToken);
            // Returning null tells NServiceBus that no saga instance exists for this message, and
            // saga storage is not queried.
            if (processExecutionId == null) return null;

            // Loads saga data with a raw where clause on the correlation column instead of the
            // persister's built-in correlation lookup, because the event carries a server task id
            // rather than the correlation value.
            return await storageSession.GetSagaData<ProcessExecutionSagaData>(
                context,
                "[Correlation_ProcessExecutionId] = @propertyValue",
                (builder, append) =>
                {
                    // The builder callback creates a provider-specific DbParameter, and append
                    // attaches it to the command that runs the where clause.
                    var parameter = builder();
                    // The name must match the @propertyValue placeholder in the where clause, or
                    // the parameter is not bound.
                    parameter.ParameterName = "propertyValue";
                    // Binds the underlying value of the id rather than the id object, so the
                    // database driver receives a plain value.
                    parameter.Value = processExecutionId.Value;
                    append(parameter);
                },
                cancellationToken);
        }
    }
}
