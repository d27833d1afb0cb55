/*
 * Records an already finished deployment of a release to an environment in a space; the
 * constructor sets those three ids, and the tenant, times, machines, outcome flags and change
 * notes are set afterwards. Unset optional values fall back to null, empty collections, false or
 * an empty string, and the collections and text are never null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Records a deployment that happened outside the server, already completed, with its task, times and machines.
/// </summary>
[MessageContract]
public class CreateCompletedDeploymentCommand : ICommand<CreateCompletedDeploymentCommand, CreateCompletedDeploymentResponse>, ISpaceScoped
{
    protected CreateCompletedDeploymentCommand()
    {
    }

    public CreateCompletedDeploymentCommand(SpaceId spaceId, ReleaseId releaseId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
        EnvironmentId = environmentId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

    /// <summary>
    /// Nullable, so a deployment with no tenant leaves it null.
    /// </summary>
    [Optional]
    public TenantId? TenantId { get; set; }

    [Optional]
    public DateTimeOffset? CompletionTime { get; set; }

    [Optional]
    public DateTimeOffset? QueueTime { get; set; }

    /// <summary>
    /// Both machine collections start empty rather than null.
    /// </summary>
    [Optional]
    public ReferenceCollection SpecificMachineIds { get; set; } = new();

    [Optional]
    public ReferenceCollection DeployedToMachineIds { get; set; } = new();

    [Optional]
    public bool UseGuidedFailure { get; set; }

    /// <summary>
    /// Both outcome flags default to false, so omitting them sends false for failure and for
    /// warnings.
    /// </summary>
    [Optional]
    public bool FailedToDeploy { get; set; }

    [Optional]
    public bool HasWarningsOrErrors { get; set; }

    [Optional]
    public string ChangesMarkdown { get; set; } = string.Empty;
}
