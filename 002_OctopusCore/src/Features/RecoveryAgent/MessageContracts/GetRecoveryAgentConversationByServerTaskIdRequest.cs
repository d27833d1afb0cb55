/*
 * Request contract asking for the recovery agent conversation tied to a given server task within a
 * space. The public constructor sets both IDs. The protected parameterless one leaves them at
 * their null! defaults, so they must be assigned afterwards.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.RecoveryAgent;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RecoveryAgent.MessageContracts
{
    [MessageContract]
    public class GetRecoveryAgentConversationByServerTaskIdRequest: IRequest<GetRecoveryAgentConversationByServerTaskIdRequest, GetRecoveryAgentConversationByServerTaskIdResponse>
    {
        protected GetRecoveryAgentConversationByServerTaskIdRequest()
        {
        }
        public GetRecoveryAgentConversationByServerTaskIdRequest(SpaceId spaceId, ServerTaskId serverTaskId)
        {
            SpaceId = spaceId;
            ServerTaskId = serverTaskId;
        }

        /// <summary>
        /// Both IDs are marked Required; the null! initialisers only silence nullable warnings and
        /// are not real values.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public ServerTaskId ServerTaskId { get; set; } = null!;
    }
}
