/*
 * Reply for the space-scoped multi-project environments request. It has the same shape as the
 * cross-space reply: environment IDs keyed by project, plus one array of environment resources.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetAvailableEnvironmentsForProjectsBffResponse
{
    public GetAvailableEnvironmentsForProjectsBffResponse(Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironments, EnvironmentResource[] environments)
    {
        ProjectEnvironments = projectEnvironments;
        Environments = environments;
    }

    /// <summary>
    /// Keyed by ProjectId; each value is a ReferenceCollection of environment IDs rather than full
    /// resources.
    /// </summary>
    [Required]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; }
    
    [Required]
    public EnvironmentResource[] Environments { get; set; }
}
