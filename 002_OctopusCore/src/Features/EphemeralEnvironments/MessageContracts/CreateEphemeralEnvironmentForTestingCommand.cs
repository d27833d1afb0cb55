/*
 * Defines a command that creates an ephemeral environment under a given parent environment in a
 * project and space, and a response that returns the new environment's id. Every field of the
 * command is required and is passed through the single public constructor.
 */
using System;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class CreateEphemeralEnvironmentForTestingCommand : ICommand<CreateEphemeralEnvironmentForTestingCommand, CreateEphemeralEnvironmentForTestingResponse>
{
    /// <summary>
    /// Status is a plain string rather than a fixed status type. Created is supplied by the caller
    /// rather than read from a clock here, so the caller chooses both values.
    /// </summary>
    public CreateEphemeralEnvironmentForTestingCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId parentEnvironmentId, string name, string slug, string status, DateTimeOffset created)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ParentEnvironmentId = parentEnvironmentId;
        Name = name;
        Slug = slug;
        Status = status;
        Created = created;
    }
    protected CreateEphemeralEnvironmentForTestingCommand() { }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId ParentEnvironmentId { get; set; } = null!;

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public string Slug { get; set; } = null!;

    [Required]
    public string Status { get; set; } = null!;

    [Required]
    public DateTimeOffset Created { get; set; }
}

[MessageContract]
public class CreateEphemeralEnvironmentForTestingResponse
{
    protected CreateEphemeralEnvironmentForTestingResponse() { }

    /// <summary>
    /// The response holds only the id of the created environment.
    /// </summary>
    public CreateEphemeralEnvironmentForTestingResponse(DeploymentEnvironmentId id)
    {
        Id = id;
    }

    [Required]
    public DeploymentEnvironmentId Id { get; set; } = null!;
}
