/*
 * Wraps the EnvironmentResource returned after an environment is modified; the public constructor
 * sets it, and the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class ModifyEnvironmentResponse
{
    protected ModifyEnvironmentResponse()
    {
    }
    
    public ModifyEnvironmentResponse(EnvironmentResource resource)
    {
        Resource = resource;
    }
    
    [Required]
    public EnvironmentResource Resource { get; set; }
}
