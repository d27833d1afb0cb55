/*
 * Obsolete command handler that forwards to the V2 Git ref validation and maps its richer response
 * back to the older single-ref-or-message shape.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Routes.Api;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace Octopus.Core.Features.Projects
{
    [Obsolete]
    public class ValidateGitRefCommandHandler : IHandleCommand<ValidateGitRefCommand, ValidateGitRefResponse>
    {
        readonly IMediator mediator;

        public ValidateGitRefCommandHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<ValidateGitRefResponse> Handle(ValidateGitRefCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do<ValidateGitRefCommandV2, ValidateGitRefResponseV2>(new ValidateGitRefCommandV2(command.ProjectId, command.GitRef), cancellationToken);
            // Only Success with a resolved GitRef becomes a ref response; every other type,
            // including Success without a ref, collapses to a message response, using an empty
            // string when no message was set.
            return result?.Type switch
            {
                ValidateGitRefV2ResponseType.Success when result.GitRef is not null => new ValidateGitRefResponse(result.GitRef),
                _ => new ValidateGitRefResponse(result.Message ?? "")
            };
        }
    }
}
