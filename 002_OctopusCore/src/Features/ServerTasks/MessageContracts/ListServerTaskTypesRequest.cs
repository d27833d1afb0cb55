/*
 * Request for the list of server task types, optionally scoped by SpaceId, and its response
 * holding them as a read-only list of TaskTypeResource.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ListServerTaskTypesRequest : IRequest<ListServerTaskTypesRequest, ListServerTaskTypesResponse>
    {
        [Optional]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class ListServerTaskTypesResponse
    {
        protected ListServerTaskTypesResponse()
        {
        }

        /// <summary>
        /// Chains to the protected constructor, then stores the list reference as given.
        /// </summary>
        public ListServerTaskTypesResponse(IReadOnlyList<TaskTypeResource> resources) : this()
        {
            Resources = resources;
        }

        [Required]
        public IReadOnlyList<TaskTypeResource> Resources { get; set; }
    }
}
