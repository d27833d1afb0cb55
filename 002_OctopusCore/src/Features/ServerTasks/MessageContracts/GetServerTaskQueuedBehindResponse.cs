using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    /// <summary>
    /// Reply carrying the tasks that a given task is queued behind, as a resource collection.
    /// </summary>
    [MessageContract]
    public class GetServerTaskQueuedBehindResponse
    {
        /// <summary>
        /// Parameterless constructor kept protected so serializers can build the type while callers
        /// must supply resources.
        /// </summary>
        protected GetServerTaskQueuedBehindResponse()
        {
        }

        public GetServerTaskQueuedBehindResponse(ResourceCollection<TaskResource> resources)
        {
            Resources = resources;
        }

        [Required]
        public ResourceCollection<TaskResource> Resources { get; set; }
    }
}
