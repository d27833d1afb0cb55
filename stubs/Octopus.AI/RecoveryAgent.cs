// Stand-in for the Octopus.AI library (outside code that no registry here serves): written from this program's calls.
// The recovery agents talk to a language-model service; that client is not rebuilt here. They replay a
// stored conversation when there is one and otherwise report that no model service is available.
using System.Runtime.CompilerServices;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.AI.Features.RecoveryAgent;

/// <summary>One event of the assistant's answer stream; stored conversations are lists of these as JSON.</summary>
public class RecoveryAgentStreamEvent
{
    public string Type { get; set; } = string.Empty;
    public string? Content { get; set; }
}

public interface IRecoveryAgentAnalyticsObserver
{
    Task OnAgentTriggered(UserId userId, SpaceId spaceId, ServerTaskId serverTaskId, ProjectId projectId, bool retry, CancellationToken cancellationToken);
    Task OnToolCall(string pluginName, string functionName, IDictionary<string, object?> arguments, CancellationToken cancellationToken);
    Task OnTokenUsage(int? inputTokenCount, int? outputTokenCount, int? totalTokenCount, CancellationToken cancellationToken);
    Task OnStreamComplete(CancellationToken cancellationToken);
    Task OnFinishReason(string finishReason, CancellationToken cancellationToken);
    Task OnError(Exception exception, bool isRateLimitError, CancellationToken cancellationToken);
}

public interface IRecoveryAgentConversationRepository
{
    Task<IReadOnlyList<RecoveryAgentStreamEvent>?> GetConversationEvents(SpaceId spaceId, ServerTaskId serverTaskId, CancellationToken cancellationToken);

    Task StoreConversation(
        ServerTaskId serverTaskId,
        SpaceId spaceId,
        UserId userId,
        ProjectId? projectId,
        string userPrompt,
        int? inputTokenCount,
        int? outputTokenCount,
        int? totalTokenCount,
        long durationMilliseconds,
        string? traceId,
        string? spanId,
        string conversationEventsJson,
        CancellationToken cancellationToken);
}

/// <summary>The Chat Completions agent.</summary>
public class RecoveryAgent
{
    readonly IAIChatContextFactory contextFactory;
    readonly IRecoveryAgentConversationRepository conversationRepository;
    readonly IRecoveryAgentAnalyticsObserver analyticsObserver;

    public RecoveryAgent(IAIChatContextFactory contextFactory, IRecoveryAgentConversationRepository conversationRepository, IRecoveryAgentAnalyticsObserver analyticsObserver)
    {
        this.contextFactory = contextFactory;
        this.conversationRepository = conversationRepository;
        this.analyticsObserver = analyticsObserver;
    }

    public IAsyncEnumerable<RecoveryAgentStreamEvent> DiagnoseDeploymentFailure(SpaceId spaceId, ServerTaskId serverTaskId, UserId userId, bool retry, CancellationToken cancellationToken)
        => RecoveryAgentStandIn.Diagnose(contextFactory, conversationRepository, analyticsObserver, spaceId, serverTaskId, userId, retry, cancellationToken);
}

/// <summary>The Agent Framework (Responses API) agent.</summary>
public class RecoveryAgentAF
{
    readonly IAIChatContextFactory contextFactory;
    readonly IRecoveryAgentConversationRepository conversationRepository;
    readonly IRecoveryAgentAnalyticsObserver analyticsObserver;

    public RecoveryAgentAF(IAIChatContextFactory contextFactory, IRecoveryAgentConversationRepository conversationRepository, IRecoveryAgentAnalyticsObserver analyticsObserver)
    {
        this.contextFactory = contextFactory;
        this.conversationRepository = conversationRepository;
        this.analyticsObserver = analyticsObserver;
    }

    public IAsyncEnumerable<RecoveryAgentStreamEvent> DiagnoseDeploymentFailure(SpaceId spaceId, ServerTaskId serverTaskId, UserId userId, bool retry, CancellationToken cancellationToken)
        => RecoveryAgentStandIn.Diagnose(contextFactory, conversationRepository, analyticsObserver, spaceId, serverTaskId, userId, retry, cancellationToken);
}

static class RecoveryAgentStandIn
{
    public static async IAsyncEnumerable<RecoveryAgentStreamEvent> Diagnose(
        IAIChatContextFactory contextFactory,
        IRecoveryAgentConversationRepository conversationRepository,
        IRecoveryAgentAnalyticsObserver analyticsObserver,
        SpaceId spaceId,
        ServerTaskId serverTaskId,
        UserId userId,
        bool retry,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unless a retry is asked for, a conversation stored for the task is replayed as it was.
        if (!retry)
        {
            var stored = await conversationRepository.GetConversationEvents(spaceId, serverTaskId, cancellationToken);
            if (stored != null)
            {
                foreach (var storedEvent in stored)
                    yield return storedEvent;
                yield break;
            }
        }

        var context = await contextFactory.GetProjectContextForServerTask(spaceId, serverTaskId, cancellationToken);
        if (context.ProjectId is not null)
            await analyticsObserver.OnAgentTriggered(userId, spaceId, serverTaskId, context.ProjectId, retry, cancellationToken);

        var error = new InvalidOperationException("No language-model service is available to this server, so the failure cannot be diagnosed.");
        await analyticsObserver.OnError(error, false, cancellationToken);
        yield return new RecoveryAgentStreamEvent { Type = "error", Content = error.Message };
    }
}
