/*
 * Stores a recovery agent conversation as an upsert keyed on server task. It queries for a
 * conversation whose ServerTaskId matches the command. If one is found, its content is overwritten
 * and updated; if not, a new ID is allocated and a new conversation is built and added. In both
 * cases the response carries the conversation's ID.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.RecoveryAgent.MessageContracts;
using Octopus.Core.Model.RecoveryAgent;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RecoveryAgent
{
    public class StoreRecoveryAgentConversationCommandHandler: IHandleCommand<StoreRecoveryAgentConversationCommand, StoreRecoveryAgentConversationResponse>
    {
        readonly IDocumentStore<RecoveryAgentConversation, RecoveryAgentConversationId> conversationStore;
        public StoreRecoveryAgentConversationCommandHandler(IDocumentStore<RecoveryAgentConversation, RecoveryAgentConversationId> conversationStore)
        {
            this.conversationStore = conversationStore;
        }

        public async Task<StoreRecoveryAgentConversationResponse> Handle(StoreRecoveryAgentConversationCommand command, CancellationToken cancellationToken)
        {
            // FirstOrDefaultAsync takes the first match, so if several conversations share a
            // server task, only that one is updated.
            var existingConversation = await conversationStore.Query()
                .FirstOrDefaultAsync(c => c.ServerTaskId == command.ServerTaskId, cancellationToken);

            if (existingConversation != null)
            {
                await UpdateExistingConversation(existingConversation, command, cancellationToken);
                return new StoreRecoveryAgentConversationResponse(existingConversation.Id);
            }

            var id = await CreateNewConversation(command, cancellationToken);
            return new StoreRecoveryAgentConversationResponse(id);
        }

        /// <summary>
        /// ChangeConversationContent is given content fields only. ServerTaskId, SpaceId, UserId
        /// and ProjectId are not passed, so they keep their original values even when the command's
        /// values differ.
        /// </summary>
        async Task UpdateExistingConversation(RecoveryAgentConversation conversation, StoreRecoveryAgentConversationCommand command, CancellationToken cancellationToken)
        {
            conversation.ChangeConversationContent(command.UserPrompt, command.InputTokenCount, command.OutputTokenCount, command.TotalTokenCount, command.DurationMilliseconds, command.CompletedTime, command.TraceId,
                command.SpanId, command.ConversationEvents);
            await conversationStore.Update(conversation, cancellationToken);
        }

        /// <summary>
        /// The ID is allocated first because the conversation takes it as a constructor argument.
        /// That same value is returned, rather than being read back from the stored document.
        /// </summary>
        async Task<RecoveryAgentConversationId> CreateNewConversation(StoreRecoveryAgentConversationCommand command, CancellationToken cancellationToken)
        {
            var conversationId = await conversationStore.AllocateId(cancellationToken);
            var conversation = new RecoveryAgentConversation(
                conversationId,
                command.ServerTaskId,
                command.SpaceId,
                command.UserId,
                command.ProjectId,
                command.UserPrompt,
                command.InputTokenCount,
                command.OutputTokenCount,
                command.TotalTokenCount,
                command.DurationMilliseconds,
                command.CompletedTime,
                command.TraceId,
                command.SpanId,
                command.ConversationEvents);

            await conversationStore.Add(conversation, cancellationToken);
            return conversationId;
        }
    }
}
