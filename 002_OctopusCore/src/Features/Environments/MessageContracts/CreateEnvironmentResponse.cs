/*
 * Returns the created environment as a full EnvironmentResource set through the public
 * constructor; the protected parameterless constructor leaves Environment null until it is
 * assigned.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateEnvironmentResponse
{
    protected CreateEnvironmentResponse()
    {
    }

    public CreateEnvironmentResponse(EnvironmentResource environment)
    {
        Environment = environment;
    }

    [Required]
    public EnvironmentResource Environment { get; set; }
}
