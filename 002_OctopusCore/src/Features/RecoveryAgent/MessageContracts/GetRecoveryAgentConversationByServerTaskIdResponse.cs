/*
 * Response contract for a conversation lookup. Conversation is nullable and marked Optional, so a
 * response may carry no conversation, as one built through the protected constructor does.
 */
using Octopus.Core.Model.RecoveryAgent;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.RecoveryAgent.MessageContracts
{
    [MessageContract]
    public class GetRecoveryAgentConversationByServerTaskIdResponse
    {
        protected GetRecoveryAgentConversationByServerTaskIdResponse()
        {
        }

        public GetRecoveryAgentConversationByServerTaskIdResponse(RecoveryAgentConversation conversation)
        {
            Conversation = conversation;
        }

        [Optional]
        public RecoveryAgentConversation? Conversation { get; set; }
    }
}
