/*
 * Returns event agents as a required list. The protected parameterless constructor keeps the
 * initializer's empty list, so a response built that way never holds null until it is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventAgentsResponse
    {
        [Required]
        public IList<EventAgentResource> EventAgents { get; set; } = new List<EventAgentResource>();

        public GetEventAgentsResponse(IList<EventAgentResource> eventAgents)
        {
            EventAgents = eventAgents;
        }

        protected GetEventAgentsResponse() { }
    }
}
