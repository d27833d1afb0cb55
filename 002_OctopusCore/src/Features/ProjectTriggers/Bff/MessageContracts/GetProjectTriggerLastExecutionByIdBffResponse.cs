/*
 * Response contract for the last-execution request, carrying that execution already mapped into
 * its resource form in one required field.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerLastExecutionByIdBffResponse
    {
        public GetProjectTriggerLastExecutionByIdBffResponse(ProjectTriggerExecutionResource lastExecution)
        {
            LastExecution = lastExecution;
        }

        [Required]
        public ProjectTriggerExecutionResource LastExecution { get; set; }
    }
}
