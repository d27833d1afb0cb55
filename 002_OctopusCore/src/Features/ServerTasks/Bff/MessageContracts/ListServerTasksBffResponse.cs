/*
 * Response wrapping one task summary collection, marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    [MessageContract]
    public class ListServerTasksBffResponse(TaskSummaryResourceCollection collection)
    {
        [Required]
        public TaskSummaryResourceCollection Collection { get; set; } = collection;
    }
}
