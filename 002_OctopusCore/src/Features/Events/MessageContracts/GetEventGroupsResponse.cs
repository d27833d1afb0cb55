/*
 * Returns event groups as a required list. The property has no initializer, so the protected
 * constructor leaves EventGroups null until a value is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventGroupsResponse
    {
        protected GetEventGroupsResponse() {}

        public GetEventGroupsResponse(List<EventGroupResource> eventGroups)
        {
            EventGroups = eventGroups;
        }

        [Required]
        public List<EventGroupResource> EventGroups { get; set; }
    }
}
