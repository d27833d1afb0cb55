/*
 * Dispatches a tenant logo edit by the number of uploaded files: none clears the logo, exactly one
 * sets it, and more are rejected with a DomainException before any command is sent.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
    public class ModifyTenantLogoCommandHandler : IHandleCommand<ModifyTenantLogoCommand, ModifyTenantLogoResponse>
    {
        private readonly IMediator mediator;

        public ModifyTenantLogoCommandHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<ModifyTenantLogoResponse> Handle(ModifyTenantLogoCommand command, CancellationToken cancellationToken)
        {
            // The file count alone chooses the action; for example, two files fall to the default
            // branch and nothing is changed.
            var action = command.Files.Count;

            switch (action)
            {
                case 0:
                    await mediator.Do(new ClearTenantLogoCommand(command.Id, command.SpaceId), cancellationToken);
                    break;
                case 1:
                    await mediator.Do(new SetTenantLogoCommand(command.Id, command.Files[0], command.SpaceId), cancellationToken);
                    break;
                default:
                    throw new DomainException("Only one tenant logo may be applied.");
            }

            // The response carries no data; the outcome lies in the command sent above.
            return new ModifyTenantLogoResponse();
        }
    }
}
