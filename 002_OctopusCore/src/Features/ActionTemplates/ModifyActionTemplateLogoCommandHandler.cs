/*
 * Handles the older logo command by copying its Id, SpaceId and File into a
 * ModifyActionTemplateLogoCommandV2 and sending that through the mediator. The change is made by
 * whichever handler the mediator routes V2 commands to; the V2 response is discarded, and an empty
 * V1 response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class ModifyActionTemplateLogoCommandHandler : IHandleCommand<ModifyActionTemplateLogoCommand, ModifyActionTemplateLogoResponse>
{
    readonly IMediator mediator;

    public ModifyActionTemplateLogoCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ModifyActionTemplateLogoResponse> Handle(ModifyActionTemplateLogoCommand command, CancellationToken cancellationToken)
    {
        var modelV2 = new ModifyActionTemplateLogoCommandV2(command.Id)
        {
            SpaceId = command.SpaceId,
            File = command.File
        };

        _ = await mediator.Do<ModifyActionTemplateLogoCommandV2, ModifyActionTemplateLogoResponseV2>(modelV2, cancellationToken);

        return new ModifyActionTemplateLogoResponse();
    }
}
