/*
 * Reply holding the environment resources for the single project named in
 * GetAvailableEnvironmentsForProjectBffRequest, as one flat array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectBffResponse
{
    public GetAvailableEnvironmentsForProjectBffResponse(EnvironmentResource[] environments)
    {
        Environments = environments;
    }

    [Required]
    public EnvironmentResource[] Environments { get; set; }
}
