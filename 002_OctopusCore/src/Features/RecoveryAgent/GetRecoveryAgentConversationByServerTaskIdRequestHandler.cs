/*
 * Answers a mediator request for the recovery agent conversation tied to a server task by querying
 * the read-only conversation store on its ServerTaskId and wrapping the match, or null when none
 * exists, in the response.
 */
using Octopus.Core.Features.RecoveryAgent.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Model.RecoveryAgent;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RecoveryAgent;

public class GetRecoveryAgentConversationByServerTaskIdRequestHandler : IHandleRequest<GetRecoveryAgentConversationByServerTaskIdRequest, GetRecoveryAgentConversationByServerTaskIdResponse>
{
    readonly IReadOnlyDocumentStore<RecoveryAgentConversation, RecoveryAgentConversationId> conversationStore;

    public GetRecoveryAgentConversationByServerTaskIdRequestHandler(IReadOnlyDocumentStore<RecoveryAgentConversation, RecoveryAgentConversationId> conversationStore)
    {
        this.conversationStore = conversationStore;
    }

    public async Task<GetRecoveryAgentConversationByServerTaskIdResponse> Handle(GetRecoveryAgentConversationByServerTaskIdRequest request, CancellationToken cancellationToken)
    {
        // No ordering is applied, so if several conversations share a task id, the result is
        // whichever one the query yields first.
        var conversation = await conversationStore
            .Query()
            .Where(c => c.ServerTaskId == request.ServerTaskId)
            .FirstOrDefaultAsync(cancellationToken);

        return new GetRecoveryAgentConversationByServerTaskIdResponse(conversation);
    }
}
