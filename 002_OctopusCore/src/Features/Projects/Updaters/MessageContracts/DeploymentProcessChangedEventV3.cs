/*
 * Message contract announcing that a deployment process changed, carrying only the process
 * identifier. A receiver that needs the process contents must load them by that id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    public class DeploymentProcessChangedEventV3 : IEvent
    {
        public DeploymentProcessChangedEventV3(DeploymentProcessIdentifier processId)
        {
            ProcessId = processId;
        }

        [Required]
        public DeploymentProcessIdentifier ProcessId { get; }
    }
}
