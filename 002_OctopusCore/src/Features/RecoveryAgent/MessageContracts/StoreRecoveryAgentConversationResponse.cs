/*
 * Response contract returning the ID of the stored conversation. That is either a newly allocated
 * ID or the ID of the conversation already held for the same server task.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RecoveryAgent.MessageContracts
{
    [MessageContract]
    public class StoreRecoveryAgentConversationResponse
    {
        protected StoreRecoveryAgentConversationResponse()
        {
        }

        public StoreRecoveryAgentConversationResponse(RecoveryAgentConversationId conversationId)
        {
            ConversationId = conversationId;
        }

        [Required]
        public RecoveryAgentConversationId ConversationId { get; set; } = null!;
    }
}
