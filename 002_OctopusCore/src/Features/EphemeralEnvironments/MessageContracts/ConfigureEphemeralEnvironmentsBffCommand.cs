/*
 * Carries the settings for turning on ephemeral environments in one project of one space, and the
 * channel name returned for them. The parent environment and the optional provisioning and
 * deprovisioning runbooks are each a selection object that holds either a new name or an existing
 * id. Space, project and name template are set through the constructor because their setters are
 * protected. The parent, runbooks, runbook branch and automatic-deployment flag have public
 * setters and can be assigned after construction.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ConfigureEphemeralEnvironmentsBffCommand : ICommand<ConfigureEphemeralEnvironmentsBffCommand, ConfigureEphemeralEnvironmentsBffResponse>
{
    /// <summary>
    /// The protected parameterless constructor leaves every required property at its null! default
    /// until something assigns it.
    /// </summary>
    protected ConfigureEphemeralEnvironmentsBffCommand() { }

    public ConfigureEphemeralEnvironmentsBffCommand(SpaceId spaceId,
        ProjectId projectId,
        string? ephemeralEnvironmentNameTemplate,
        ParentEnvironmentSelection parentEnvironmentSelection
    )
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EphemeralEnvironmentNameTemplate = ephemeralEnvironmentNameTemplate;
        ParentEnvironment = parentEnvironmentSelection;
    }

    [Required] public SpaceId SpaceId { get; protected set;  } = null!;

    [Required] public ProjectId ProjectId { get; protected set; } = null!;

    [Optional] public string? EphemeralEnvironmentNameTemplate { get; protected set; }

    // the Message contract framework does not support abstract classes
    // where the implementations also need to serialized
    [Required] public ParentEnvironmentSelection ParentEnvironment { get; set; } = null!;

    /// <summary>
    /// The constructor takes no runbook arguments, so both runbook selections and RunbooksBranch
    /// stay null unless they are assigned after construction.
    /// </summary>
    [Optional] public RunbookSelection? ProvisioningRunbook { get; set; }

    [Optional] public RunbookSelection? DeprovisioningRunbook { get; set; }

    [Optional] public string? RunbooksBranch { get; set; }

    /// <summary>
    /// Being nullable, an unset value stays distinguishable from an explicit false.
    /// </summary>
    [Optional] public bool? AutomaticEphemeralEnvironmentDeployments { get; set; }
}

// Keep it simple for now, rather than try serialize and deserialize abstract classes
public class ParentEnvironmentSelection
{
    protected ParentEnvironmentSelection() { }

    /// <summary>
    /// Each public constructor fills only one of NewName and ExistingId and leaves the other null,
    /// so a reader can tell which form was chosen by checking which one is set.
    /// </summary>
    public ParentEnvironmentSelection(string newName)
    {
        NewName = newName;
    }

    public ParentEnvironmentSelection(DeploymentEnvironmentId existingId)
    {
        ExistingId = existingId;
    }

    [Optional] public string? NewName { get; set; }

    [Optional] public DeploymentEnvironmentId? ExistingId { get; set; }
}

// Keep it simple for now, rather than try serialize and deserialize abstract classes
public class RunbookSelection
{
    protected RunbookSelection() { }

    /// <summary>
    /// Has the same two-way shape as ParentEnvironmentSelection, with a RunbookId in place of an
    /// environment id.
    /// </summary>
    public RunbookSelection(string newName)
    {
        NewName = newName;
    }

    public RunbookSelection(RunbookId existingId)
    {
        ExistingId = existingId;
    }

    [Optional] public string? NewName { get; set; }

    [Optional] public RunbookId? ExistingId { get; set; }
}

[MessageContract]
public class ConfigureEphemeralEnvironmentsBffResponse
{
    public ConfigureEphemeralEnvironmentsBffResponse(string channelName)
    {
        ChannelName = channelName;
    }

    protected ConfigureEphemeralEnvironmentsBffResponse() { }

    [Required] public string ChannelName { get; set; } = null!;
}
