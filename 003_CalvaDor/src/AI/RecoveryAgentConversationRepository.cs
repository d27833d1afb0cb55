/*
 * Stores and reloads the recovery agent conversation of one server task through a mediator that
 * the unit of work executor supplies. GetConversationEvents asks for the conversation by space and
 * server task and turns each stored JSON event back into a RecoveryAgentStreamEvent.
 * StoreConversation builds a store command, stamps it with the clock's current UTC time and sends
 * it. The two paths handle failure differently: a failed read is logged and returns null, while a
 * failed write is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime.Extensions;
using Octopus.AI.Features.RecoveryAgent;
using Octopus.Core.Features.RecoveryAgent.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.RecoveryAgent;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Serilog;

namespace CalvaDor.AI
{
    public class RecoveryAgentConversationRepository : IRecoveryAgentConversationRepository
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IClock clock;
        private readonly ILogger logger;

        public RecoveryAgentConversationRepository(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IClock clock,
            ILogger logger)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task<IReadOnlyList<RecoveryAgentStreamEvent>?> GetConversationEvents(
            SpaceId spaceId,
            ServerTaskId serverTaskId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only the Conversation of the response leaves the unit of work, and it may be
                // null.
                var conversation = await unitOfWorkExecutor.Execute<IMediator, RecoveryAgentConversation?>(async (mediator, ct) =>
                    (await mediator.Request(new GetRecoveryAgentConversationByServerTaskIdRequest(spaceId, serverTaskId), ct)).Conversation, cancellationToken, nameof(GetConversationEvents));

                if (conversation == null)
                {
                    // The catch block below also returns null, so a caller cannot tell a missing
                    // conversation from a failed read.
                    return null;
                }

                // Deserialize each event
                var events = new List<RecoveryAgentStreamEvent>();
                // Each token is written back to JSON text and deserialized on its own. Results
                // that come back null are skipped, so the list can be shorter than the stored
                // events, and an empty stored list gives an empty, non-null list.
                foreach (var eventToken in conversation.ConversationEvents)
                {
                    var streamEvent = JsonConvert.DeserializeObject<RecoveryAgentStreamEvent>(eventToken.ToString());
                    if (streamEvent != null)
                    {
                        events.Add(streamEvent);
                    }
                }

                return events;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a single bad event or from a cancelled token,
                // drops the whole list rather than returning the events read so far.
                logger.Warning(ex,
                    "Failed to retrieve Recovery Agent conversation for ServerTask {ServerTaskId}", serverTaskId);
                return null;
            }
        }

        public async Task StoreConversation(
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
            CancellationToken cancellationToken)
        {
            try
            {
                await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
                {
                    // The creation time is read from the clock inside the unit of work and
                    // converted to a NodaTime Instant. The nullable values are set through the
                    // object initializer.
                    var command = new StoreRecoveryAgentConversationCommand(
                        serverTaskId,
                        spaceId,
                        userId,
                        userPrompt,
                        durationMilliseconds,
                        clock.GetUtcTime().ToInstant(),
                        conversationEventsJson)
                    {
                        ProjectId = projectId,
                        InputTokenCount = inputTokenCount,
                        OutputTokenCount = outputTokenCount,
                        TotalTokenCount = totalTokenCount,
                        TraceId = traceId,
                        SpanId = spanId
                    };

                    var response = await mediator.Do(command, ct);

                    logger.Verbose(
                        "Successfully stored Recovery Agent conversation {ConversationId} for ServerTask {ServerTaskId}",
                        response.ConversationId,
                        serverTaskId);
                }, cancellationToken, nameof(StoreConversation));
            }
            catch (Exception ex)
            {
                logger.Warning(ex,
                    "Failed to store Recovery Agent conversation for ServerTask {ServerTaskId}",
                    serverTaskId);
                // Unlike the read path, the failure reaches the caller after the warning is
                // logged.
                throw;
            }
        }
    }
}
