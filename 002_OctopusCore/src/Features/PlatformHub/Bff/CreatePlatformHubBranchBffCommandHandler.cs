using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    /// <summary>
    /// Creates the hub repository branch through CreatePlatformHubBranchCommand, so the front end
    /// goes through the same validation and permission checks as the API.
    /// </summary>
    public class CreatePlatformHubBranchBffCommandHandler(IMediator mediator) : IHandleCommand<CreatePlatformHubBranchBffCommand, CreatePlatformHubBranchBffResponse>
    {
        public async Task<CreatePlatformHubBranchBffResponse> Handle(CreatePlatformHubBranchBffCommand command, CancellationToken cancellationToken)
        {
            var branch = await mediator.Do(new CreatePlatformHubBranchCommand(command.NewBranchName, command.BaseGitRef), cancellationToken);
            return new CreatePlatformHubBranchBffResponse(branch);
        }
    }
}
