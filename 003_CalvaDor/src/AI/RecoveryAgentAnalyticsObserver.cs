/*
 * Collects metrics and analytics events for one recovery agent run, and relies on the caller to
 * invoke its handlers in lifecycle order. OnAgentTriggered stores the user, space and task ids and
 * starts a stopwatch. OnToolCall, OnTokenUsage and OnFinishReason add counts and tags while the
 * run is in progress. OnStreamComplete stops the timer, records the duration and the tool call
 * total, and sends a completion event built from the stored state. OnError only updates failure
 * counters. The fields hold the state of one run, so calls from two runs on the same instance
 * would mix.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Octopus.AI.Features.RecoveryAgent;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Serilog;

namespace CalvaDor.AI;

/// <summary>
/// Server implementation of IRecoveryAgentAnalyticsObserver
/// Observes Recovery Agent lifecycle events and sends analytics events and OpenTelemetry metrics
/// </summary>
public class RecoveryAgentAnalyticsObserver : IRecoveryAgentAnalyticsObserver
{
    private readonly IAmplitudeAnalyticsService analyticsService;
    private readonly IClock clock;
    private readonly ILogger logger;
    private readonly AITokenUsageMetricProducer tokenMetrics;
    
    // Store context for secondary events (needed after session completes)
    private UserId? userId;
    private SpaceId? spaceId;
    private ServerTaskId? serverTaskId;
    private Stopwatch? stopwatch;
    /// <summary>
    /// Incremented with Interlocked in OnToolCall, so concurrent tool calls do not lose increments.
    /// </summary>
    private int toolCallCount;
    /// <summary>
    /// Thread-safe bag that can hold duplicates. OnStreamComplete removes them with Distinct, so
    /// calls to plugins X, X and Y report X and Y.
    /// </summary>
    private readonly ConcurrentBag<string> pluginsUsed;
    /// <summary>
    /// Each OnTokenUsage call overwrites these token fields rather than adding to them.
    /// </summary>
    private int? inputTokenCount;
    private int? outputTokenCount;
    private int? totalTokenCount;

    public RecoveryAgentAnalyticsObserver(
        IAmplitudeAnalyticsService analyticsService, 
        AITokenUsageMetricProducer tokenMetrics,
        IClock clock,
        ILogger logger)
    {
        this.analyticsService = analyticsService;
        this.tokenMetrics = tokenMetrics;
        this.clock = clock;
        this.logger = logger;
        this.pluginsUsed = new ConcurrentBag<string>();
    }

    /// <summary>
    /// This must run before OnToolCall and OnStreamComplete, because those read userId and
    /// serverTaskId. projectId goes only into the triggered event and is not stored.
    /// </summary>
    public async Task OnAgentTriggered(UserId userId, SpaceId spaceId, ServerTaskId serverTaskId, ProjectId projectId, bool retry, CancellationToken cancellationToken)
    {
        this.userId = userId;
        this.spaceId = spaceId;
        this.serverTaskId = serverTaskId;

        // Start request timer
        stopwatch = Stopwatch.StartNew();

        // Increment request counters
        tokenMetrics.RequestsTotal.Add(1);

        // Send analytics event
        var analyticsEvent = new RecoveryAgentTriggeredAnalyticsEvent(userId, spaceId, serverTaskId, projectId, retry, clock.GetUtcTime());
        await SendAnalyticsEvent(analyticsEvent, "Recovery Agent Triggered", cancellationToken);
    }

    public async Task OnToolCall(string pluginName, string functionName, IDictionary<string, object?> arguments, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref toolCallCount);

        // A call with an empty plugin name still counts as a tool call but is not recorded as a
        // plugin used.
        if (!string.IsNullOrEmpty(pluginName))
        {
            pluginsUsed.Add(pluginName);
        }

        // Increment tool call counter
        var tags = new TagList
        {
            { "plugin", pluginName },
            { "function", functionName }
        };
        tokenMetrics.ToolCalls.Add(1, tags);

        // Send analytics event
        var analyticsEvent = new AIAgenticToolCallAnalyticsEvent(userId, pluginName, functionName, arguments, clock.GetUtcTime());
        // userId is still null here if OnAgentTriggered has not run.
        await SendAnalyticsEvent(analyticsEvent, $"AI Tool Call for {pluginName}.{functionName}",cancellationToken);
    }

    public async Task OnTokenUsage(
        int? inputTokenCount,
        int? outputTokenCount,
        int? totalTokenCount,
        CancellationToken cancellationToken)
    {
        // The counters below add each call's values, while the fields keep only the latest values
        // for the completion event. For example, calls with 100 and then 50 input tokens add 150
        // to PromptTokens, but the event reports 50.
        this.inputTokenCount = inputTokenCount;
        this.outputTokenCount = outputTokenCount;
        this.totalTokenCount = totalTokenCount;

        if (inputTokenCount.HasValue)
        {
            tokenMetrics.PromptTokens.Add(inputTokenCount.Value);
        }

        if (outputTokenCount.HasValue)
        {
            tokenMetrics.CompletionTokens.Add(outputTokenCount.Value);
        }

        if (totalTokenCount.HasValue)
        {
            tokenMetrics.TotalTokens.Add(totalTokenCount.Value);
        }

        // Awaiting a completed task keeps the method async while it does no asynchronous work.
        await Task.CompletedTask;
    }

    public async Task OnStreamComplete(CancellationToken cancellationToken)
    {
        // Stop request timer
        stopwatch?.Stop();

        // Increment success counter (only incremented here to prevent double counting with OnError)
        tokenMetrics.RequestsSuccess.Add(1);

        // Record request duration
        if (stopwatch is not null)
        {
            // Duration is recorded in seconds, while the completion event below carries
            // milliseconds.
            tokenMetrics.RequestDuration.Record(stopwatch.Elapsed.TotalSeconds);
        }

        // Record tool calls per request
        tokenMetrics.ToolCallsPerRequest.Record(toolCallCount);

        // The metrics above are recorded even if OnAgentTriggered never ran; only the analytics
        // event needs the stored task id.
        if (serverTaskId is null)
        {
            logger.Verbose("Cannot track response completed analytics: serverTaskId not set. OnAgentTriggered must be called first.");
            return;
        }

        // Send analytics event
        var uniquePluginsUsed = pluginsUsed.Distinct().ToArray();
        var analyticsEvent = new RecoveryAgentResponseCompletedAnalyticsEvent(
            userId,
            spaceId,
            serverTaskId,
            stopwatch?.ElapsedMilliseconds ?? 0,
            inputTokenCount,
            outputTokenCount,
            toolCallCount,
            uniquePluginsUsed, clock.GetUtcTime());
        
        await SendAnalyticsEvent(analyticsEvent, "Recovery Agent Response Completed", cancellationToken);
    }

    public async Task OnFinishReason(string finishReason, CancellationToken cancellationToken)
    {
        // An empty or null finish reason is not counted.
        if (!string.IsNullOrEmpty(finishReason))
        {
            var tags = new TagList { { "reason", finishReason } };
            tokenMetrics.FinishReason.Add(1, tags);
        }

        await Task.CompletedTask;
    }

    public async Task OnError(Exception exception, bool isRateLimitError, CancellationToken cancellationToken)
    {
        // Increment error counters
        tokenMetrics.RequestsFailed.Add(1);

        // A rate-limit error is counted both in RequestsFailed and in RateLimitErrors.
        if (isRateLimitError)
        {
            tokenMetrics.RateLimitErrors.Add(1);
        }

        // Track error by type
        var errorTags = new TagList { { "error_type", exception.GetType().Name } };
        // Errors are tagged with the runtime class name of the exception, so each exception type
        // gets its own series.
        tokenMetrics.Errors.Add(1, errorTags);

        await Task.CompletedTask;
    }

    /// <summary>
    /// A failed post is logged at Information level and not rethrown, so telemetry problems do not
    /// reach the handler that called it.
    /// </summary>
    private async Task SendAnalyticsEvent(
        BehaviouralAnalyticsEvent evt,
        string eventName,
        CancellationToken cancellationToken)
    {
        try
        {
            await analyticsService.PostBackendEvents([evt], cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Information(ex, "Failed to send {EventName} telemetry event", eventName);
        }
    }
}
