/*
 * Response to ListServerTasksRequest, wrapping one TaskResourceCollection that holds the tasks
 * together with its count dictionaries.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ListServerTasksResponse
    {
        protected ListServerTasksResponse()
        {
        }

        public ListServerTasksResponse(TaskResourceCollection resource) : this()
        {
            Resource = resource;
        }

        [Required]
        public TaskResourceCollection Resource { get; set; }
    }
}
