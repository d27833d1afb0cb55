/*
 * Holds the tag keys written onto OpenTelemetry activities as static string fields. Keys under the
 * octopus prefix cover space, server task and correlation identity, service bus messages,
 * resilient executions and read models. The nservicebus keys follow NServiceBus naming. Callers
 * read a field by name instead of repeating the literal, so changing a key string changes every
 * tag written through that field.
 */
namespace Octopus.Core.Infrastructure.OpenTelemetry;

public class ActivityTags
{
    /// <summary>
    /// These identity keys sit directly under the octopus prefix, and use underscores rather than a
    /// further dotted level.
    /// </summary>
    public static string SpaceId = "octopus.space.id";
    public static string ServerTaskId = "octopus.servertask_id";
    public static string CorrelationId = "octopus.correlation_id";

    // OpenTelemetry does not define semantic conventions for ServiceBus messages, so we should use tags with a common prefix.
    public static string ServiceBusMessageType = "octopus.service_bus_message_type";
    public static string ServiceBusEndpointName = "octopus.service_bus_endpoint_name";

    /// <summary>
    /// This key sits directly under octopus, without the service_bus prefix used by the two keys
    /// above.
    /// </summary>
    public static string ServiceBusMessageInvocationId = "octopus.message_invocation_id";

    public static string ResilientExecutionsProcessExecutionId = "octopus.executions.processexecution_id";
    /// <summary>
    /// The emitted key is step_id, shorter than the member name, so queries must use that string.
    /// </summary>
    public static string ResilientExecutionsStepExecutionId = "octopus.executions.step_id";
    public static string ResilientExecutionsMachineExecutionId = "octopus.executions.machineexecution_id";
    public static string ResilientExecutionsStepName = "octopus.executions.step_name";

    public static string ResilientExecutionsProcessExecutionOwnerId = "octopus.executions.owner_id";
    public static string ResilientExecutionsPipelineUsed = "octopus.executions.pipeline_used";

    /// <summary>
    /// The unresponsive execution detection keys share one dotted prefix. The uptime and time since
    /// last modified keys end in minutes, so values set under them should be given in minutes.
    /// </summary>
    public static readonly string ResilientExecutionsUnresponsiveExecutionDetectionOutcome = "octopus.executions.unresponsive_execution_detection.outcome";
    public static readonly string ResilientExecutionsUnresponsiveExecutionDetectionUptimeMinutes = "octopus.executions.unresponsive_execution_detection.uptime.minutes";
    public static readonly string ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime = "octopus.executions.unresponsive_execution_detection.new_delivery_time";

    public static readonly string ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes =
        "octopus.executions.unresponsive_execution_detection.time_since_last_modified.minutes";

    public static readonly string ResilientExecutionsPublishedOrSentMessages = "octopus.executions.published_or_sent_messages";

    public static string ReadModelName = "octopus.read_model";

    // See https://docs.particular.net/nservicebus/operations/opentelemetry#semantic-conventions for recognized tags.
    public static string NServicebusMessageId = "nservicebus.message_id";
    public static string NServicebusConversationId = "nservicebus.conversation_id";
    public static string NServicebusCorrelationId = "nservicebus.correlation_id";
    public static string NServicebusSagaId = "nservicebus.saga_id";
    public static string NServicebusRetries = "nservicebus.retries";
    public static string NServicebusIncomingMessageType = "nservicebus.incoming_message_type";
    public static string NServicebusMessageHandler = "nservicebus.message_handler";
    /// <summary>
    /// Timestamp keys for when a message was due, sent, dequeued, started and completed.
    /// </summary>
    public static string NServiceBusDeliverAt = "nservicebus.deliver_at";
    public static string NServiceBusSentAt = "nservicebus.sent_at";
    public static string NServiceBusDequeuedAt = "nservicebus.dequeued_at";
    public static string NServiceBusCompletedAt = "nservicebus.completed_at";
    public static string NServiceBusStartedAt = "nservicebus.started_at";
    /// <summary>
    /// Duration keys. The handler and processing keys also end in wait_time, like the queue and
    /// lock keys.
    /// </summary>
    public static string NServiceBusDbQueueWaitTime = "nservicebus.db_queue.wait_time";
    public static string NServiceBusLockWaitTime = "nservicebus.lock.wait_time";
    public static string NServiceBusHandlerTime = "nservicebus.handler.wait_time";
    public static string NServiceBusProcessingTime = "nservicebus.processing.wait_time";
}
