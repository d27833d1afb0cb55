/*
 * A message contract that pairs a project's id, name and logo link with the task of its latest
 * deployment. The public constructor sets all four required properties. The protected one is for
 * the serializer, which leaves them null until it fills them in, hence the null! initialisers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

/// <summary>
/// One project and the task of its latest deployment to a target.
/// </summary>
[MessageContract]
public class LatestProjectDeployment
{
    public LatestProjectDeployment(ProjectId projectId, string projectName, string projectLogoLink, TaskResource task)
    {
        ProjectId = projectId;
        ProjectName = projectName;
        ProjectLogoLink = projectLogoLink;
        Task = task;
    }

    protected LatestProjectDeployment()
    {
    }

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public string ProjectName { get; set; } = null!;

    [Required]
    public string ProjectLogoLink { get; set; } = null!;

    [Required]
    public TaskResource Task { get; set; } = null!;
}
