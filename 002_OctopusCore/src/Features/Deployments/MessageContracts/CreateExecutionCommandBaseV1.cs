/*
 * Holds what the tenanted and untenanted create-deployment commands share: the space and project,
 * plus options for package download, guided failure, debug mode, machine and step selection,
 * variables, priority, a run window and freeze overrides. A derived class passes itself and its
 * reply type as TCommand and TResponse, so ICommand ties each command to its own response.
 * Optional collections start empty rather than null, and Priority starts as "LifecycleDefault".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Deployments.MessageContracts;

[MessageContract]
public abstract class CreateExecutionCommandBaseV1<TCommand, TResponse> : ISpaceScopedCreateCommand, ICommand<TCommand, TResponse>
    where TCommand : ICommand<TCommand, TResponse>
{
    protected CreateExecutionCommandBaseV1()
    {
    }

    protected CreateExecutionCommandBaseV1(
        SpaceIdOrName spaceIdOrName,
        SpaceId spaceId,
        ProjectName projectName)
    {
        SpaceIdOrName = spaceIdOrName;
        SpaceId = spaceId;
        ProjectName = projectName;
    }

    /// <summary>
    /// SpaceIdOrName and SpaceId are both required and report the same error message when missing.
    /// </summary>
    [Required(ErrorMessage = "Please specify the space the project is in.")]
    public SpaceIdOrName SpaceIdOrName { get; set; }

    [Required(ErrorMessage = "Please specify the space the project is in.")]
    public SpaceId SpaceId { get; set; }

    [Required(ErrorMessage = "Please specify the project for the release to deploy.")]
    public ProjectName ProjectName { get; set; }

    /// <summary>
    /// Nullable, so leaving the option unset gives null, which is distinct from an explicit false.
    /// </summary>
    [Optional]
    public bool? ForcePackageDownload { get; set; }

    [Optional]
    public bool? UseGuidedFailure { get; set; }

    [Optional]
    public DebugModeValue DebugMode { get; set; }

    // if specific machines aren't set, then all machines will be part of the deployment
    [Optional]
    public ReferenceCollection SpecificMachineNames { get; set; } = new();

    // specific machines overrides excluded machines
    [Optional]
    public ReferenceCollection ExcludedMachineNames { get; set; } = new();

    [Optional]
    public ReferenceCollection SkipStepNames { get; set; } = new();

    /// <summary>
    /// Keys compare ordinally ignoring case, so "Foo" and "foo" name one variable; adding both with
    /// Add throws, while the indexer overwrites the first.
    /// </summary>
    [Optional]
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [Optional]
    public PriorityModeValue Priority { get; set; } = new("LifecycleDefault");

    [Optional]
    public DateTimeOffset? RunAt { get; set; }

    [Optional]
    public DateTimeOffset? NoRunAfter { get; set; }

    [Optional]
    public ReferenceCollection DeploymentFreezeNames { get; set; } = new();

    [Optional]
    public string DeploymentFreezeOverrideReason { get; set; }
}
