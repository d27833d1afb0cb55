/*
 * Defines four command messages that modify a deployment process stored either in the database or
 * in Git. The first versions carry DeploymentStepResource steps. The Experimental V2 versions
 * carry ProcessElementResource elements instead. The Git variants also require a GitUnknownRef. In
 * every public constructor, null steps are replaced with an empty list, while LastSnapshotId and
 * ChangeDescription can only be set through their properties.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;

[MessageContract]
public class ModifyDeploymentProcessInDatabaseCommand : IModifyDeploymentProcessCommand, ICommand<ModifyDeploymentProcessInDatabaseCommand, ModifyDeploymentProcessInDatabaseResponse>
{
    protected ModifyDeploymentProcessInDatabaseCommand() { }
    
    /// <summary>
    /// The public constructor never sets LastSnapshotId or ChangeDescription; callers assign them
    /// afterwards if needed.
    /// </summary>
    public ModifyDeploymentProcessInDatabaseCommand(SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        // Passing null steps gives an empty list, so Steps is not null straight after this
        // constructor. The setter can still assign null later.
        Steps = steps ?? new List<DeploymentStepResource>();
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    [Required] public int Version { get; set; }
    /// <summary>
    /// Optional and set only through its setter, so it is null unless a caller assigns it.
    /// </summary>
    [Optional] public string? LastSnapshotId { get; set; }
    [Optional] public string? ChangeDescription { get; set; }

    /// <summary>
    /// The initializer gives an empty list when the protected constructor is used, and the public
    /// constructor overwrites it.
    /// </summary>
    [Required] public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();
}

/// <summary>
/// Same shape as the first command, but marked Experimental and typed on ProcessElementResource
/// with a V2 response.
/// </summary>
[Experimental]
[MessageContract]
public class ModifyDeploymentProcessInDatabaseCommandV2 : IModifyDeploymentProcessCommandV2, ICommand<ModifyDeploymentProcessInDatabaseCommandV2, ModifyDeploymentProcessInDatabaseResponseV2>
{
    protected ModifyDeploymentProcessInDatabaseCommandV2() { }
    
    public ModifyDeploymentProcessInDatabaseCommandV2(SpaceId spaceId, ProjectId projectId, int version, IList<ProcessElementResource> steps)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        Steps = steps ?? new List<ProcessElementResource>();
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    [Required] public int Version { get; set; }
    [Optional] public string? LastSnapshotId { get; set; }
    [Optional] public string? ChangeDescription { get; set; }

    [Required] public IList<ProcessElementResource> Steps { get; set; } = new List<ProcessElementResource>();
}

[MessageContract]
public class ModifyDeploymentProcessInGitCommand : IModifyDeploymentProcessCommand, ICommand<ModifyDeploymentProcessInGitCommand, ModifyDeploymentProcessInGitResponse>
{
    protected ModifyDeploymentProcessInGitCommand() { }   
    
    public ModifyDeploymentProcessInGitCommand(SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        Steps = steps ?? new List<DeploymentStepResource>();
        // Unlike steps, gitRef is stored as given with no null substitution.
        GitRef = gitRef;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    [Required] public int Version { get; set; }
    [Optional] public string? LastSnapshotId { get; set; }
    [Optional] public string? ChangeDescription { get; set; }
    
    [Required] public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();
    
    /// <summary>
    /// There is no initializer here, so after the protected constructor GitRef is null until it is
    /// assigned.
    /// </summary>
    [Required] public GitUnknownRef GitRef { get; set; }
}

/// <summary>
/// Git counterpart of the V2 database command, also Experimental. It differs only by the required
/// GitRef and its response type.
/// </summary>
[Experimental]
[MessageContract]
public class ModifyDeploymentProcessInGitCommandV2 : IModifyDeploymentProcessCommandV2, ICommand<ModifyDeploymentProcessInGitCommandV2, ModifyDeploymentProcessInGitResponseV2>
{
    protected ModifyDeploymentProcessInGitCommandV2() { }   
    
    public ModifyDeploymentProcessInGitCommandV2(SpaceId spaceId, ProjectId projectId, int version, IList<ProcessElementResource> steps, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        Steps = steps ?? new List<ProcessElementResource>();
        // As in the first Git command, a null gitRef is kept as null, whereas null steps become an
        // empty list.
        GitRef = gitRef;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    [Required] public int Version { get; set; }
    [Optional] public string? LastSnapshotId { get; set; }
    [Optional] public string? ChangeDescription { get; set; }
    
    [Required] public IList<ProcessElementResource> Steps { get; set; } = new List<ProcessElementResource>();
    
    [Required] public GitUnknownRef GitRef { get; set; }
}
