/*
 * Returns the newly created deployment target to the caller as a machine resource; the protected
 * parameterless constructor allows an instance to be created without one.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts
{
    [MessageContract]
    public class CreateDeploymentTargetResponse
    {
        public CreateDeploymentTargetResponse(MachineResource machine)
        {
            Machine = machine;
        }

        protected CreateDeploymentTargetResponse() { }

        [Required]
        public MachineResource Machine { get; set; }
    }
}
