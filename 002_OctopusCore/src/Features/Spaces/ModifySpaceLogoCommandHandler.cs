/*
 * Changes a space's logo according to how many files were uploaded: none clears the logo and
 * exactly one sets it. The work is done by separate commands sent through the mediator, and the
 * handler returns an empty response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Spaces;

public class ModifySpaceLogoCommandHandler : IHandleCommand<ModifySpaceLogoCommand, ModifySpaceLogoResponse>
{
    private readonly IMediator mediator;

    public ModifySpaceLogoCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ModifySpaceLogoResponse> Handle(ModifySpaceLogoCommand command, CancellationToken cancellationToken)
    {
        switch (command.Files.Count)
        {
            case 0:
                var clearSpaceLogoCommand = new ClearSpaceLogoCommand(command.Id);
                await mediator.Do<ClearSpaceLogoCommand, ClearSpaceLogoResponse>(clearSpaceLogoCommand, cancellationToken);
                break;
            case 1:
                // The count is exactly 1 here, so Files[0] is the only file.
                var setSpaceLogoCommand = new SetSpaceLogoCommand(command.Id, command.Files[0]);
                await mediator.Do<SetSpaceLogoCommand, SetSpaceLogoResponse>(setSpaceLogoCommand, cancellationToken);
                break;
            // Two or more files are rejected before any command is sent, so the current logo stays
            // as it is.
            default:
                throw new DomainException("Only one space logo may be applied.");
        }

        return new ModifySpaceLogoResponse();
    }
}
