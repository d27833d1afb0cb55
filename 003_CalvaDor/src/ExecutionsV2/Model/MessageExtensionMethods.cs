/*
 * Handles two concerns for service bus messages. WriteTaskLogs takes messages that carry task
 * logs, groups their events by correlation id and opens one task log per group. It writes each
 * mapped event as a progress update, a plain message or a message with an error, then flushes that
 * group. IsExecutionsBroadcastMessage is true for IExecutionsBroadcastMessage and for a fixed set
 * of child deployment, interruption, variable set, script output and ArgoCD sync event types.
 */
using System.Linq;
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model;

public static class MessageExtensionMethods
{
    public static void WriteTaskLogs(this IMessage message, ITaskLogFactory taskLogFactory)
    {
        // Messages without task logs are ignored and nothing is written.
        if (message is not IEventWithTaskLogs eventWithTaskLogs)
        {
            return;
        }

        // GroupBy keeps the order of first appearance. For example, events with correlation ids A,
        // B, A give group A with two events, then group B.
        var taskLogEventsGroupedByCorrelationId = eventWithTaskLogs.TaskLogs.GroupBy(e => e.CorrelationId);
        foreach (var taskLogEventsForCorrelationId in taskLogEventsGroupedByCorrelationId)
        {
            var taskLog = taskLogFactory.Create(taskLogEventsForCorrelationId.Key.ToCorrelationId());
            foreach (var taskLogEvent in taskLogEventsForCorrelationId)
            {
                var logEvent = MapFromLogEventDtoToLogEvent.Map(taskLogEvent);
                // Progress events only update percentage and text; any error on them is not
                // written.
                if (logEvent.Category == LogCategory.Progress)
                {
                    taskLog.UpdateProgress(logEvent.ProgressPercentage, logEvent.MessageText);
                }
                else if (logEvent.Error is null)
                {
                    taskLog.Write(logEvent.Category, logEvent.MessageText);
                }
                else
                {
                    taskLog.Write(logEvent.Category, logEvent.Error, logEvent.MessageText);
                }
            }
            
            // Flushes once per correlation id, after every event in that group has been written.
            taskLog.Flush();
        }
    }

    public static bool IsExecutionsBroadcastMessage(this IMessage message)
    {
        if (message is IExecutionsBroadcastMessage)
            return true;

        // An event type that does not implement IExecutionsBroadcastMessage returns false unless
        // it is listed here.
        if (message is IChildDeploymentCreationOutcomeServiceBusEvent or IChildDeploymentCompletedServiceBusEvent
            or ChildDeploymentInterruptedServiceBusEvent or LinkedInterruptionForChildDeploymentCreatedServiceBusEvent
            or ManualInterventionInterruptionCreationSucceededEvent or ManualInterventionInterruptionCreationFailedEvent
            or ManualInterventionInterruptionSubmittedEvent
            or ArgoCDApplicationSyncInterruptionCreationSucceededEvent
            or ArgoCDApplicationSyncInterruptionCreationFailedEvent
            or GuidanceInterruptionCreationSucceededEvent or GuidanceInterruptionCreationFailedEvent
            or GuidanceInterruptionSubmittedEvent
            or VariableSetPersistenceSucceededEvent or VariableSetPersistenceFailedEvent
            or ScriptOutputActionsProcessedEvent or ScriptOutputActionsProcessingFailedEvent
            or TriggerArgoCDSyncSucceededServiceBusEvent or TriggerArgoCDSyncFailedServiceBusEvent)
            return true;

        return false;
    }
}
