/*
 * Reply for the cross-space environments request, built from a map of environment IDs per project
 * plus a single array of environment resources.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse
{
    public GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse(Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironments, EnvironmentResource[] environments)
    {
        ProjectEnvironments = projectEnvironments;
        Environments = environments;
    }

    /// <summary>
    /// Holds only environment IDs per project, while Environments carries the full
    /// EnvironmentResource objects in a separate array.
    /// </summary>
    [Required]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; }
    
    [Required]
    public EnvironmentResource[] Environments { get; set; }
}
