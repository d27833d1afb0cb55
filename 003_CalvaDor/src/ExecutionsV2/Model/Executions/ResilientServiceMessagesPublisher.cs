/*
 * Collects script output actions that have at least one registered service message converter and
 * later turns them into a single notification event. Publish filters and buffers the actions, and
 * CreateEventsFromProcessingScriptStatus reads that buffer, so it includes only actions published
 * before the returned sequence is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using NServiceBus;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Core.Orchestration;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ResilientServiceMessagesPublisher(ServiceMessageConverterProvider serviceMessageConverterProvider)
{
    readonly List<ScriptOutputAction> notificationActions = [];

    public bool Publish(ScriptOutputAction scriptOutputAction)
    {
        // Actions with no converters for their name are rejected with false and not kept; an
        // action published twice is buffered twice.
        if (serviceMessageConverterProvider.GetConverters(scriptOutputAction.Name).Count == 0)
        {
            return false;
        }

        notificationActions.Add(scriptOutputAction);
        return true;
    }

    public IEnumerable<IEvent> CreateEventsFromProcessingScriptStatus(ScriptExecutionProps scriptExecutionProps)
    {
        // With nothing buffered, no event is produced and the task context is never checked, so
        // missing props matter only when actions exist.
        if (!notificationActions.Any())
        {
            yield break;
        }

        // Because this is an iterator, this check and the throw run only when the sequence is
        // enumerated, not when the method is called.
        var props = scriptExecutionProps.ServiceMessageProps?.TaskExecutionContext;
        if (props == null)
        {
            throw new System.InvalidOperationException("ServiceMessageProps.TaskExecutionContext was expected to exist.");
        }

        TaskExecutionContextDto taskContextDto = MapFromTaskExecutionContextToTaskExecutionContextDto.Map(props);

        // All buffered actions go into one event together with the mapped task context.
        yield return new ServiceMessagesNotificationsFoundEvent(taskContextDto)
        {
            ServiceMessageNotificationActions = notificationActions
        };
    }
}
