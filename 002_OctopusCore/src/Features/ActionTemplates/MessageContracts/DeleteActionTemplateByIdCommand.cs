/*
 * Asks for the action template with a typed id to be deleted within a space. The expected reply is
 * an empty DeleteActionTemplateByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class DeleteActionTemplateByIdCommand : ICommand<DeleteActionTemplateByIdCommand, DeleteActionTemplateByIdResponse>, ISpaceScoped
{
    protected DeleteActionTemplateByIdCommand()
    {
    }

    public DeleteActionTemplateByIdCommand(SpaceId spaceId, ActionTemplateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    /// <summary>
    /// UsedImplicitly marks these setters as used through reflection or similar means, so tooling
    /// does not flag them as unused.
    /// </summary>
    [Required, UsedImplicitly]
    public SpaceId SpaceId { get; set; }

    [Required, UsedImplicitly]
    public ActionTemplateId Id { get; set; }
}
