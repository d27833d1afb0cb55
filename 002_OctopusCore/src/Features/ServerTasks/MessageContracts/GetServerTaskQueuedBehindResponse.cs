/*
 * Response carrying the tasks that a given server task waits behind, as one ResourceCollection of
 * TaskResource. The two-list constructor concatenates the running and queued tasks into a new
 * collection with an empty LinkCollection. It then hands that collection to the single-collection
 * constructor, so both public paths end by setting Resources.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class GetServerTaskQueuedBehindResponse
    {
        /// <summary>
        /// Protected, so outside code must build the response with a collection.
        /// </summary>
        protected GetServerTaskQueuedBehindResponse()
        {
        }

        public GetServerTaskQueuedBehindResponse(ResourceCollection<TaskResource> resources)
        {
            Resources = resources;
        }

        /// <summary>
        /// The running tasks come first, then the queued ones in the order given.
        /// </summary>
        public GetServerTaskQueuedBehindResponse(IEnumerable<TaskResource> runningTasks, IEnumerable<TaskResource> queuedTasks)
            : this(new ResourceCollection<TaskResource>(runningTasks.Concat(queuedTasks), new LinkCollection()))
        {
        }

        [Required]
        public ResourceCollection<TaskResource> Resources { get; set; }
    }
}
