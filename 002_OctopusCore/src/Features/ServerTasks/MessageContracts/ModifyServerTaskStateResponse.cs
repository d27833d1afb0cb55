/*
 * Response to ModifyServerTaskStateCommand that returns a TaskResource. Outside code must build it
 * with that resource, since the parameterless constructor is protected.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ModifyServerTaskStateResponse
    {
        protected ModifyServerTaskStateResponse()
        {
        }

        public ModifyServerTaskStateResponse(TaskResource resource)
        {
            Resource = resource;
        }

        [Required]
        public TaskResource Resource { get; set; }
    }
}
