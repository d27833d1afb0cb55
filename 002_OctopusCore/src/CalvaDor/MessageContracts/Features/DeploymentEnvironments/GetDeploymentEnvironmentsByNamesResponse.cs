/*
 * Reply message holding an array of environment resources.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// One environment for each name asked for.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentsByNamesResponse
{
    protected GetDeploymentEnvironmentsByNamesResponse()
    {
    }

    public GetDeploymentEnvironmentsByNamesResponse(EnvironmentResource[] resources)
    {
        Resources = resources;
    }

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    [Required]
    public EnvironmentResource[] Resources { get; set; } = [];
}
