/*
 * Carries the reply to CreateBulkDeploymentBffCommand: a required server task id and a required
 * location string, both set by the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Deployments.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class CreateBulkDeploymentBffResponse
    {
        public CreateBulkDeploymentBffResponse(ServerTaskId taskId, string location)
        {
            this.TaskId = taskId;
            this.Location = location;
        }

        [Required]
        public ServerTaskId TaskId { get; set; }

        [Required]
        public string Location { get; set; }
    }
}
