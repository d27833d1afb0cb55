/*
 * Command for changing an existing trigger. The public constructor sets the identifying triple of
 * trigger, project and space ids. The filter, action, name and description are nullable and marked
 * optional, so a command can carry only some of them. The response type is
 * ModifyProjectTriggerResponse, named through the ICommand type arguments.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

[MessageContract]
public class ModifyProjectTriggerCommand : ICommand<ModifyProjectTriggerCommand, ModifyProjectTriggerResponse>, IProjectTriggerCommand, ISpaceScoped
{
    protected ModifyProjectTriggerCommand()
    {
    }

    public ModifyProjectTriggerCommand(ProjectTriggerId id, ProjectId projectId, SpaceId spaceId)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
    }

    [Required]
    public ProjectTriggerId Id { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
    [Required]
    public SpaceId SpaceId { get; set; }
    [Optional]
    public TriggerFilterResource? Filter { get; set; }
    [Optional]
    public TriggerActionResource? Action { get; set; }
    [Optional]
    public string? Name { get; set; }

    /// <summary>
    /// Unlike the other optional fields, this is a non-nullable bool. An omitted value reads as
    /// false and cannot be told apart from an explicit false.
    /// </summary>
    [Optional]
    public bool IsDisabled { get; set; }

    [Optional]
    public string? Description { get; set; }
}
