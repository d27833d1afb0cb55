/*
 * Starts a tracing activity for a step-execution message handler and tags it with the process and
 * step execution ids so the span can be found by either id. The public method builds the tag
 * dictionary through the private helper and hands it, with the side effect and handler context, to
 * the shared ExecutionsV2 activity source.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.Integrations;

public static class IntegrationsTracing
{
    /// <summary>
    /// A fresh dictionary is built per call, so callers never share or mutate each other's tag set.
    /// </summary>
    static Dictionary<string, object?> GetActivityTags(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId)
    {
        return new Dictionary<string, object?>()
        {
            {ActivityTags.ResilientExecutionsProcessExecutionId, processExecutionId},
            {ActivityTags.ResilientExecutionsStepExecutionId, stepExecutionId}
        };
    }

    public static Activity? BeginTracingStepExecutionHandlerMethod(
        ISideEffect sideEffect,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        NServiceBus.IMessageHandlerContext context)
    {
        // May return null, and callers must allow for there being no activity.
        return ExecutionsActivitySources.ExecutionsV2.BeginTracingForMessageWithContext(sideEffect, context, GetActivityTags(processExecutionId, stepExecutionId));
    }
}
